using System.Buffers.Binary;
using System.Text;

namespace ZenbeTro.Engines.Battery;

// Parses a device interface detail buffer: a cbSize field (8 on 64-bit, 6 on 32-bit),
// then the device path as UTF-16 up to the first NUL.
internal static class BatteryDeviceInterfaceDetail
{
    /// <summary>
    /// The path starts after the 4-byte cbSize field whether cbSize is 8 or 6. The remaining bytes
    /// of cbSize only reflect structure padding.
    /// </summary>
    internal const int DevicePathOffset = 4;             // after the DWORD cbSize
    internal const int CharSize = 2;                     // UTF-16 LE
    internal const int MinBufferBytes = 6;               // cbSize + >=1 WCHAR
    internal const int MaxBufferBytes = 64 * 1024;
    internal const int MaxPathChars = 32765;             // extended-length NT path limit

    internal static int CbSizeFor(bool is64Bit)
    {
        return is64Bit ? 8 : 6;
    }

    // devicePath is set only when cbSize matches expectedCbSize and a non-empty NUL-terminated
    // path exists. Malformed/truncated input returns false.
    internal static bool TryReadDevicePath(
        ReadOnlySpan<byte> buffer,
        int expectedCbSize,
        out string devicePath)
    {
        devicePath = string.Empty;
        if (buffer.Length < MinBufferBytes || buffer.Length > MaxBufferBytes)
        {
            return false;
        }

        var cbSize = BinaryPrimitives.ReadInt32LittleEndian(buffer);
        if (cbSize != expectedCbSize)
        {
            return false;
        }

        var pathChars = 0;
        // Scans whole UTF-16 units only; a trailing odd byte is ignored. Without a NUL before the
        // buffer ends, the result is false.
        for (var offset = DevicePathOffset; offset + CharSize <= buffer.Length; offset += CharSize)
        {
            // The NUL must fill a whole 2-byte unit, so a zero low byte inside a character does
            // not end the path.
            if (buffer[offset] == 0 && buffer[offset + 1] == 0)
            {
                if (pathChars == 0)
                {
                    return false;
                }

                devicePath = Encoding.Unicode.GetString(buffer.Slice(DevicePathOffset, pathChars * CharSize));
                return true;
            }

            pathChars++;
            // Stops once more than 32765 characters have been counted, so longer paths are
            // rejected.
            if (pathChars > MaxPathChars)
            {
                return false;
            }
        }

        return false;
    }
}
