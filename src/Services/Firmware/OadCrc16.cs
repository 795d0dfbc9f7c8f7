namespace ZenbeTro.Services.Firmware;

/// <summary>
/// The OAD image integrity checksum: CRC-16 with poly 0x8005, init 0,
/// MSB-first, no reflection, no output xor.
/// </summary>
public static class OadCrc16
{
    // Continues from byte `from` onwards (4 == the CRC-covered span).
    /// <summary>Compute a CRC over the whole image or a from..to span.</summary>
    public static int Compute(byte[] data, int from = 4, int to = -1, int seed = 0)
    {
        // A negative `to` means "to the end of the data", so the default call covers the whole
        // image from byte 4.
        int end = to < 0 ? data.Length : to;
        // The seed is masked to 16 bits, so a CRC from an earlier span can be passed in to
        // continue the sum.
        int crc = seed & 0xFFFF;
        for (int i = from; i < end; i++)
        {
            crc ^= (data[i] & 0xFF) << 8;
            for (int j = 0; j < 8; j++)
            {
                // Every shift is masked back to 16 bits, so the result always fits 0..0xFFFF.
                crc = (crc & 0x8000) != 0
                    ? ((crc << 1) ^ 0x8005) & 0xFFFF
                    : (crc << 1) & 0xFFFF;
            }
        }
        return crc;
    }
}
