/*
 * Converts bytes to lowercase hex and back; malformed hex text yields null, not an exception.
 */
namespace ZenbeTro.Services.Firmware
{
    public static class OtaHex
    {
        public static string ToHex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

        public static byte[]? FromHex(string h) { try { return Convert.FromHexString(h ?? ""); } catch (FormatException) { return null; } }
    }
}
