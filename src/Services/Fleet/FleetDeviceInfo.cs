/*
 * Keeps identity strings reported by a charger for a single address and generation, and turns them
 * into request fields. Record normalizes each value and then applies the generation rule under a
 * shared lock. Read hands back a copy only when both the address and the generation match.
 * AddFields normalizes each value again before writing the serial field and a list of label and
 * value rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZenbeTro.Services.Fleet;

/// <summary>Current-session charger identity. The read side gates strictly by address/generation;
/// this write side is its independent second boundary: a lower generation is stale, equal
/// generation with another address is ambiguous, and a higher generation starts fresh.</summary>
internal sealed class FleetDeviceInfo
{
    private readonly object gate = new();
    /// <summary>
    /// Starts at -1, so the first reply of generation 0 or higher begins a fresh set.
    /// </summary>
    private long generation = -1;
    private ulong address;
    private readonly Dictionary<string, string> values = new();

    /// <summary>
    /// Example with the current state at generation 5 and address A: a reply for generation 4 is
    /// dropped, a reply for generation 5 from address B is dropped, and a reply for generation 6
    /// from B clears the values and stores the new one. An invalid value is dropped before the
    /// lock, so it never advances the generation.
    /// </summary>
    internal void Record(ulong replyAddress, long replyGeneration, string command, string value)
    {
        value = Normalize(command, value);
        if (value is null)
        {
            return;
        }
        lock (gate)
        {
            if (replyGeneration < generation
                || replyGeneration == generation && replyAddress != address)
            {
                return;
            }
            if (replyGeneration != generation)
            {
                generation = replyGeneration;
                address = replyAddress;
                values.Clear();
            }
            values[command] = value;
        }
    }

    /// <summary>
    /// A mismatch returns an empty dictionary. A match returns a copy, so callers never touch the
    /// locked map.
    /// </summary>
    internal Dictionary<string, string> Read(ulong expectedAddress, long expectedGeneration)
    {
        lock (gate)
        {
            return expectedAddress == address && expectedGeneration == generation
                ? new(values) : new();
        }
    }

    /// <summary>Adds only finite read-only identity. No command, address, or transport path.</summary>
    internal static void AddFields(
        Dictionary<string, object> body, Dictionary<string, string> values)
    {
        // A missing key gives null, which Normalize rejects, so the field is simply left out.
        if (Normalize("SERI", values.GetValueOrDefault("SERI")) is string serial)
        {
            body["sysanix_serial"] = serial;
        }

        var info = new List<Dictionary<string, string>>();
        if (Normalize("FWVR", values.GetValueOrDefault("FWVR")) is string firmware)
        {
            info.Add(Row("Firmware", firmware));
        }
        if (Normalize("HWVR", values.GetValueOrDefault("HWVR")) is string hardware)
        {
            info.Add(Row("Hardware revision", hardware));
        }
        if (Normalize("MAXV", values.GetValueOrDefault("MAXV")) is string maxVoltage)
        {
            info.Add(Row("Max PD voltage", maxVoltage + " V"));
        }
        if (info.Count > 0)
        {
            body["device_info"] = info;
        }
    }

    /// <summary>
    /// The value is trimmed first. FWVR must be 1 to 6 digits and not all '0'. SERI must be exactly
    /// 12 printable non-space ASCII characters and not all '0'. HWVR must be at most 8 characters
    /// with a value above 0 and below 100. MAXV must be at most 6 characters with a value from 3 to
    /// 48. For example, " 20.0 " for MAXV returns "20.0", and any other command returns null.
    /// </summary>
    internal static string Normalize(string command, string raw)
    {
        string value = raw?.Trim();
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }
        bool valid = command switch
        {
            "FWVR" => value.Length is >= 1 and <= 6
                && value.All(char.IsAsciiDigit) && value.Any(c => c != '0'),
            "SERI" => value.Length == 12 && value.All(c => c is >= '!' and <= '~')
                && value.Any(c => c != '0'),
            "HWVR" => value.Length <= 8
                && DecimalValue(value) is > 0 and < 100,
            "MAXV" => value.Length <= 6
                && DecimalValue(value) is >= 3 and <= 48,
            _ => false
        };
        return valid ? value : null;
    }

    private static Dictionary<string, string> Row(string label, string value) =>
        new() { ["label"] = label, ["value"] = value };

    /// <summary>
    /// Any character other than a digit or '.', or a string that fails to parse such as "1.2.3",
    /// gives NaN. NaN fails every range pattern, so the value is rejected.
    /// </summary>
    private static double DecimalValue(string value)
    {
        return value.All(c => char.IsAsciiDigit(c) || c == '.')
            && double.TryParse(value, NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out double number)
                ? number : double.NaN;
    }
}
