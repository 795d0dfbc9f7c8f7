namespace ZenbeTro.Services.Firmware;

using System;

/// <summary>
/// Protocol constants for the Sysanix over-the-air update.
/// </summary>
/// <remarks>
/// The Sysanix answers at TI's vendor OAD UUIDs.
/// </remarks>
public static class OadUuids
{
    /// <summary>
    /// Size of the identify header.
    /// </summary>
    public const int IdentifySize = 8;

    /// <summary>
    /// Payload bytes in one OAD block.
    /// </summary>
    public const int BlockSize = 16;

    /// <summary>
    /// One block write: the 2-byte block number plus the block payload.
    /// </summary>
    public const int BlockWriteSize = BlockSize + 2;

    /// <summary>
    /// The flash is addressed in 4-byte words, not bytes.
    /// </summary>
    public const int FlashWordSize = 4;

    /// <summary>
    /// Expands a 16-bit Bluetooth UUID using the standard base.
    /// </summary>
    public static Guid Bt16(int u) => new($"0000{u & 0xFFFF:x4}-0000-1000-8000-00805f9b34fb");

    /// <summary>
    /// Parses a UUID from the device, which for characteristics is most often
    /// a 16-bit short form rather than the full 128-bit one.
    /// </summary>
    public static Guid Parse(string? uuid)
    {
        // A null or blank UUID gets through the switch and Guid.Parse throws on the empty string.
        var u = (uuid ?? "").Trim();
        return u.Length switch
        {
            4 => new Guid("0000" + u + "-0000-1000-8000-00805f9b34fb"),
            8 => new Guid(u + "-0000-1000-8000-00805f9b34fb"),
            _ => Guid.Parse(u),
        };
    }

    public static readonly Guid OadService = new("f000ffc0-0451-4000-b000-000000000000");
    public static readonly Guid ImgIdentify = new("f000ffc1-0451-4000-b000-000000000000");
    public static readonly Guid ImgBlock = new("f000ffc2-0451-4000-b000-000000000000");
    /// <summary>
    /// RX/TX is a short 16-bit UUID; IsUpdateMode tells the images apart by whether it is there.
    /// </summary>
    public static readonly Guid RxTx = Bt16(0xFFE1);
}
