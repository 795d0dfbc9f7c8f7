using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZenbeTro.Services.Firmware;

// The shape of the reply to AT+OADI? -- the OAD check-version command.
//
// Fields: enabled, slot, OADVersion (hex), length (hex), UserId. The reply
// may be prefixed with "OK+OADI:"; "ERR" or an empty reply means no OAD
// information is available.

/// <summary>
/// The Sysanix's answer to AT+OADI?.
/// </summary>
public sealed record OadInfo(
    bool Enabled,
    char? Slot,
    int OadVersion,
    int LengthWords,
    string UserId)
{
    /// <summary>The numeric version (OadVersion &gt;&gt; 1).</summary>
    public int Version => OadVersion >> 1;

    /// <summary>The product letter decoded from a CHG-style UserId.</summary>
    public char? Product =>
        UserId.Length == 4 && UserId.StartsWith("CHG", StringComparison.Ordinal)
            ? UserId[3]
            : null;

    /// <summary>
    /// Enabled, on slot B, and carrying a product letter in its UserId.
    /// </summary>
    public bool SupportsDfu => Enabled && Slot == 'B' && Product != null;

    public override string ToString()
        => $"OadInfo(enabled={(Enabled ? 1 : 0)}, slot={Slot ?? '-'}, ver={OadVersion}, uid={UserId})";

    /// Strip the reply padding: nulls, spaces, line breaks and tabs.
    public static string Clean(string text)
        => (text ?? "").Trim('\0', ' ', '\r', '\n', '\t');

    /// <summary>Whether text is a plausible OADI reply.</summary>
    public static bool IsReply(string text)
        => text is not null && ReplyShape.IsMatch(Clean(text));

    /// <summary>Parse an AT+OADI? reply into an OadInfo.</summary>
    public static OadInfo Parse(string response)
    {
        // Padding is stripped before and after the prefix is removed, so "OK+OADI: 1,B,..." still
        // splits cleanly.
        string s = Clean(response);
        if (s.StartsWith("OK+OADI:", StringComparison.Ordinal))
            s = Clean(s["OK+OADI:".Length..]);
        // An empty or ERR reply yields a disabled OadInfo rather than an error, so SupportsDfu
        // reads false.
        if (s == "ERR" || s.Length == 0)
            return new OadInfo(false, null, 0, 0, "");

        string[] f = s.Split(',');
        // Extra fields past the fifth are ignored; fewer than five is a Protocol error.
        if (f.Length < 5)
            throw new OadException(OadErrorKind.Protocol, "bad AT+OADI payload: " + response);

        // An unparsable hex field becomes 0 instead of throwing, so only the field count can fail
        // Parse.
        int Hex(string h) => int.TryParse(h, NumberStyles.HexNumber, null, out int n) ? n : 0;

        // Slot takes only the first character; anything other than A or B, such as "-", gives
        // null.
        return new OadInfo(
            Enabled: f[0] == "1",
            Slot: f[1] switch { ['A', ..] => 'A', ['B', ..] => 'B', _ => null },
            OadVersion: Hex(f[2]),
            LengthWords: Hex(f[3]),
            UserId: f[4]);
    }

    // Enabled, Slot, <hex>, <hex>, <text>.
    private static readonly Regex ReplyShape = new(
        @"^(OK\+OADI:[\0 \r\n\t]*)?[01],[AB-],[0-9A-Fa-f]{4},[0-9A-Fa-f]{4},.{4}(,.*)?$",
        RegexOptions.CultureInvariant);
}
