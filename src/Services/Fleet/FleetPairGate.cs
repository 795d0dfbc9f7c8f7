/*
 * Decides whether a pair link may bind this install: it is allowed once a marker file exists in
 * the given folder or a nonzero last-connected address is known, and RecordConnection writes that
 * marker.
 */
namespace ZenbeTro.Services.Fleet {
    // A stray link must never bind an install that was never deliberately
    // connected.
    internal static class FleetPairGate {
        internal const string MarkerName = "sysanix-connected.marker";

        internal static bool Allows(bool markerPresent, ulong lastConnectedAddress)
            => markerPresent || lastConnectedAddress != 0;

        internal static bool HasMarker(string folder)
            => System.IO.File.Exists(System.IO.Path.Combine(folder, MarkerName));

        internal static void RecordConnection(string folder) {
            // Creates the folder first so the marker can be written on first connection.
            System.IO.Directory.CreateDirectory(folder);
            using var stream = new System.IO.FileStream(
                System.IO.Path.Combine(folder, MarkerName),
                System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read);
            stream.WriteByte((byte)'1');
            // Flushing to disk makes the marker persist before the method returns.
            stream.Flush(flushToDisk: true);
        }
    }
}
