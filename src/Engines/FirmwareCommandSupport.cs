namespace ZenbeTro.Engines;

/// <summary>
/// Which AT+ commands the connected charger's firmware actually understands.
///
/// The gate is the literal AT command STRING, rather than a tag on the call
/// site, so a string-shaped gate covers every call site with no per-site
/// wiring to forget.
/// </summary>
internal static class FirmwareCommandSupport
{
    /// <summary>
    /// True unless `command` is a charger command (an `AT+XXXX` code —
    /// unparseable `AT+`-prefixed strings pass through untouched) whose code
    /// was introduced after `firmware`. A null `firmware` (not read yet) keeps
    /// gated codes blocked and lets the earliest-firmware codes through. An
    /// AT+PDMO argument other than 0, 1, 2 or `?` is rejected regardless of
    /// firmware.
    /// </summary>
    internal static bool IsSupported(string command, int? firmware)
    {
        // Anything not AT+-prefixed, including null, is not gated at all.
        if (command is null || !command.StartsWith("AT+", StringComparison.Ordinal))
            return true;

        var code = CodeOf(command);
        // The PDMO range check runs before the firmware lookup, so a bad argument is refused even
        // on firmware that knows PDMO.
        if (code == "PDMO" && !PdmoArgumentInRange(command))
            return false;

        // Unparseable codes and codes present since the earliest firmware pass for any version,
        // including an unknown one.
        if (code is null || Firmware12Codes.Contains(code))
            return true;
        if (!IntroducedIn.TryGetValue(code, out var since))
            return true;

        // With firmware null, every gated code is refused; for example "AT+PDLK1" needs version 35
        // or later.
        return firmware is { } version && version >= since;
    }

    /// <summary>The four-character code of an `AT+XXXX` command, or null for anything that isn't one.</summary>
    internal static string? CodeOf(string command)
    {
        // Needs at least "AT+" plus four characters; "AT+DIS" yields null and so passes as an
        // ungated command.
        if (command is null || command.Length < 7 || !command.StartsWith("AT+", StringComparison.Ordinal))
            return null;

        var code = command.Substring(3, 4);
        return code.All(char.IsAsciiLetterOrDigit) ? code : null;
    }

    /// <summary>
    /// The leading digit run out of an AT+VERS? reply, or null when there is
    /// none or it is 0.
    /// </summary>
    internal static int? ParseVersion(string? reply)
    {
        // Takes the first digit run anywhere in the reply, not only at its start; no digits or a
        // run that overflows int gives null.
        var match = System.Text.RegularExpressions.Regex.Match(reply ?? "", "[0-9]+");
        return int.TryParse(match.Value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var version) && version > 0
            ? version : null;
    }

    /// <summary>True for the argument forms AT+PDMO accepts at all: AT+PDMO0/1/2, or the AT+PDMO? query.</summary>
    private static bool PdmoArgumentInRange(string command)
    {
        // Everything after "AT+PDMO" must be exactly "?" or one digit 0 to 2; "AT+PDMO" alone or
        // "AT+PDMO10" fails.
        var argument = command["AT+PDMO".Length..];
        return argument == "?" || argument is { Length: 1 } single && single[0] is >= '0' and <= '2';
    }

    /// <summary>
    /// Every AT+ code present since the earliest supported firmware; these
    /// are never gated.
    /// </summary>
    internal static readonly IReadOnlySet<string> Firmware12Codes = new HashSet<string>(StringComparer.Ordinal)
    {
        "AAUT", "ADCX", "AFTC", "APLN", "AUTO", "AVGT", "BEFC", "BLEV", "BROA", "CAPA",
        "CCVO", "COLD", "CPUD", "DATE", "DFNA", "DISC", "ERRS", "FET1", "FET2", "FWVR",
        "HALF", "HLEN", "HPWR", "HWSM", "HWVR", "IBCN", "IBMN", "INJP", "ISPD", "LEDB",
        "LOCK", "LPWR", "MAXV", "NAME", "OADI", "OADP", "PAFT", "PBEF", "PDAT", "PDCP",
        "PDMO", "PERS", "PINC", "PIO2", "PIO3", "PLEN", "POWE", "PWGA", "PWMT", "QCON",
        "REMD", "RESE", "RETR", "SCHD", "SERI", "SLOP", "SPIN", "STAB", "STAT", "STLH",
        "TEST", "TMCH", "TMOF", "TMON", "VLTS", "VOLT", "WDOG",
    };

    /// <summary>
    /// The firmware version that introduced each gated command code. Anything
    /// absent from this map is always "supported".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> IntroducedIn = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["DFU1"] = 13,
        ["LANC"] = 31, ["LBND"] = 31, ["LDLN"] = 31, ["LPRF"] = 31, ["LRNG"] = 31,
        ["LROW"] = 31, ["LSTA"] = 31, ["PDDG"] = 31, ["PDRC"] = 31, ["VBUS"] = 31, ["VSEN"] = 31,
        ["PDLK"] = 35,
    };
}
