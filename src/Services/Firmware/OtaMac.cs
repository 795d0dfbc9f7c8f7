using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZenbeTro.Services.Firmware;

/// <summary>
/// Formatting and validation of the device MAC address.
/// </summary>
public static class OtaMac
{
    /// <summary>Render a numeric MAC address as text.</summary>
    public static string FromAddress(ulong address) =>
        string.Join(":", Enumerable.Range(0, 6)
            .Select(i => ((address >> (8 * (5 - i))) & 0xFF).ToString("X2")));

    /// <summary>Whether text is a usable, non-zero, colon-separated MAC.</summary>
    public static bool IsValid(string mac) =>
        mac is not null
        && mac != "00:00:00:00:00:00"
        && Regex.IsMatch(mac, "^([0-9A-F]{2}:){5}[0-9A-F]{2}$");
}
