using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZenbeTro.Services.History;

/// <summary>
/// Presentation model for the charging history window.
///
/// A list that takes you through the last 24 hours: each grouped charging or
/// discharging session as a row, each row carrying the measurements that show the
/// session's stats.
///
/// Every number comes from a session's own recorded stats, every time figure
/// from the local clock.
///
/// It never lays out UI; it only returns the texts a row shows and the words
/// around it.
///
/// The model is a pure function of what is handed in (<c>events</c>, <c>now</c>,
/// <c>zone</c>, <c>culture</c>), so a refreshed window produces the same list.
/// </summary>
internal static class ChargeHistoryPresentation
{
    internal const string Title = "Charging history";

    /// <summary>How far back the window reaches: a day.</summary>
    internal static readonly TimeSpan Span = TimeSpan.FromHours(24);

    internal const string LastDay = "LAST 24 HOURS";

    // Empty state.

    internal const string EmptyTitle = "No charges or discharges yet";

    internal const string EmptyBody =
        "Each time Sysanix starts or stops charging, the charge or discharge appears here.";

    internal const string FleetOfferTitle = "Keep 30 days of history with Sysanix Fleet";

    internal const string FleetOfferBody =
        "This PC keeps its history with Sysanix Fleet for 30 days, and you can control its charging from any browser.";

    internal const string FleetOfferButton = "Set up Sysanix Fleet";

    internal const string FleetSaved = "Saved to Sysanix Fleet for 30 days";

    internal const string NoMeasurements = "No measurements for this session";

    internal const string NotAvailable = "Not available on this PC";

// Numbers.

    internal static string Duration(TimeSpan interval)
    {
        var seconds = Math.Round(interval.TotalSeconds);
        // Rounds to whole seconds, then floors to minutes with a one-minute floor, so anything
        // under a minute, including zero or a negative span, reads "1m". Example: 89.6 s rounds to
        // 90 s and shows "1m"; 5400 s shows "1h 30m".
        var minutes = (long)Math.Floor(Math.Max(seconds, 60) / 60.0);

        // The check uses the rounded seconds, not the minutes, so 3599 s still shows "59m" and
        // 3600 s is the first value shown in hours.
        if (seconds < 3600)
        {
            return $"{minutes}m";
        }

        var hours = minutes / 60;
        var left = minutes % 60;

        // A whole number of hours drops the minutes part: 7200 s shows "2h", not "2h 0m".
        return left == 0 ? $"{hours}h" : $"{hours}h {left}m";
    }

    internal static string Time(DateTimeOffset date, DateTimeOffset relativeTo, TimeZoneInfo zone, CultureInfo culture)
    {
        var local = TimeZoneInfo.ConvertTime(date, zone);
        var reference = TimeZoneInfo.ConvertTime(relativeTo, zone);

        var clock = local.ToString("t", culture);

        // Both instants are converted into the same zone before their dates are compared, so
        // "today" and "yesterday" follow the chosen zone's calendar day, not UTC.
        if (local.Date == reference.Date)
        {
            return clock;
        }

        return local.Date == reference.Date.AddDays(-1)
            ? $"Yesterday {clock}"
            : $"{local.ToString("d", culture)} {clock}";
    }

    internal static string CountText(int count, string one, string many)
    {
        // Only exactly 1 takes the singular; zero and negative counts take the plural, for example
        // "0 charges".
        return count == 1
            ? $"1 {one}"
            : $"{count.ToString(CultureInfo.InvariantCulture)} {many}";
    }

    /// <summary>
    /// The day's headline: how many charges and discharges there were and how long
    /// each kind of session lasted in total, restricted to the 24-hour span.
    /// </summary>
    internal sealed record SummaryTiles(string ChargesTitle, string ChargesTime, string DischargesTitle, string DischargesTime);

    /// <summary>
    /// <c>null</c> when there is no history in the span. The window then shows the
    /// empty state instead of four zeros.
    /// </summary>
    internal static SummaryTiles? Summary(IReadOnlyList<ChargeEvent> events, DateTimeOffset now)
    {
        // An empty span returns null here, and the caller shows the empty state instead of four
        // zero tiles.
        var inSpan = ChargeSessions.Sessions(events, now, Span);

        if (inSpan.Count == 0)
        {
            return null;
        }

        var chargeCount = inSpan.Count(s => s.Kind == ChargeSession.SessionKind.Charging);
        // Every session that is not Charging is counted as a discharge, including buffered
        // discharges.
        var dischargeCount = inSpan.Count - chargeCount;

        return new SummaryTiles(
            CountText(chargeCount, "charge", "charges"),
            Duration(ChargeSessions.ChargingTime(events, now, Span)),
            CountText(dischargeCount, "discharge", "discharges"),
            Duration(ChargeSessions.DischargingTime(events, now, Span)));
    }

    /// <summary>Stable across refreshes while the session does not change.</summary>
    internal static string Key(ChargeSession session) =>
        $"{session.Kind}|{session.Start?.ToUnixTimeMilliseconds()}|{session.End?.ToUnixTimeMilliseconds()}";

    internal sealed record Measurement(string Label, string Value, bool Available);

    /// <summary>
    /// The stats the history row reports for one session, in a fixed order. A glance
    /// at the power, the temperatures, how healthy the battery was at the time, and
    /// the number of readings they are drawn from.
    ///
    /// A value that was not recorded comes back as "not available", never zero, and
    /// the reading count still says how many went into whatever was recorded.
    /// </summary>
    internal static IReadOnlyList<Measurement> Measure(ChargeSessionStats? stats, CultureInfo culture)
    {
        var measurements = new List<Measurement>();

        // A null stats object, or one with no samples, gives an empty list, which the row shows as
        // "No measurements for this session".
        if (stats == null || stats.Samples < 1)
        {
            return measurements;
        }

        // Power is the product of the two averages, not an average of instant power. Example: 12.0
        // V · 1.50 A shows 18.0 W.
        var watts = stats.AvgVolts * stats.AvgAmps;

        measurements.Add(new Measurement(
            "Average power",
            $"{stats.AvgVolts.ToString("0.0", culture)} V · {stats.AvgAmps.ToString("0.00", culture)} A ({watts.ToString("0.0", culture)} W)",
            true));

        // A maximum temperature is shown only alongside an average; a maximum recorded without an
        // average still reads "Not available on this PC".
        measurements.Add(stats.AvgTempC is { } average
            ? new Measurement("Battery temperature", stats.MaxTempC is { } maximum
                ? $"{Whole(average, culture)} °C average, {Whole(maximum, culture)} °C max"
                : $"{Whole(average, culture)} °C average",
                true)
            : Unavailable("Battery temperature"));

        measurements.Add(
            stats.ThermalState is { } thermalState && ThermalWord(thermalState) is { } thermal
                ? new Measurement("Device temperature", thermal, true)
                : Unavailable("Device temperature"));

        measurements.Add(
            stats.HealthPct is { } health
                ? new Measurement("Battery health", $"{Whole(health, culture)}%{(stats.HealthSource == "user" ? " (entered by you)" : "")}", true)
                : (WordsOf(stats.HealthStatus) is { } healthWords
                    ? new Measurement("Battery health", healthWords, true)
                    : Unavailable("Battery health")));

        measurements.Add(new Measurement("Readings", stats.Samples.ToString(culture), true));

        return measurements;
    }

    private static Measurement Unavailable(string label) => new(label, NotAvailable, false);

    private static string Whole(double value, CultureInfo culture) => Math.Round(value).ToString("0", culture);

    private static string? ThermalWord(int state) => state switch
    {
        0 => "Normal",
        1 => "Fair",
        2 => "Serious",
        3 => "Critical",
        _ => null,
    };

    /// <summary>A reason code, <c>degraded_health</c>, as the words it would read as.</summary>
    private static string? WordsOf(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        // The string is trimmed after underscores become spaces, so a code that is only
        // underscores is left empty at this point.
        var spaced = code.Replace('_', ' ').Trim();

        return char.ToUpperInvariant(spaced[0]) + spaced[1..];
    }

    /// <summary>
    /// One history row. Carries the measurements the row opens with, so a finished
    /// row opens straight away.
    /// </summary>
    internal sealed record Row(
        bool IsCharging,
        bool IsOngoing,
        string Title,
        string? DurationText,
        string Detail,
        IReadOnlyList<Measurement>? Measurements = null)
    {
        /// <summary>Label, state, duration, detail, as one line for accessibility.</summary>
        internal string Description =>
            string.Join(", ", new[] { Title, IsOngoing ? "now" : null, DurationText, Detail }
                .Where(t => !string.IsNullOrEmpty(t)));
    }

    /// <summary>
    /// The measurements are worked out here, once per row, so an expanded row needs no further
    /// lookup.
    /// </summary>
    internal static Row ToRow(ChargeSession session, DateTimeOffset now, TimeZoneInfo zone, CultureInfo culture)
    {
        var measurements = Measure(session.Stats, culture);

        var isCharging = session.Kind == ChargeSession.SessionKind.Charging;

        // A buffered session is labelled only when it is not charging; any charging session reads
        // "Charging".
        var title = isCharging ? "Charging" : session.Buffered ? "Buffered discharge" : "On battery";

        var when = session.Start is { } start && session.End is { } end
            ? $"{Time(start, now, zone, culture)} – {Time(end, now, zone, culture)}"
            : session.Start is { } since
                ? $"Since {Time(since, now, zone, culture)}"
                : session.End is { } until
                    ? $"Until {Time(until, now, zone, culture)}"
                    : "";

        var moved = session.StartLevel is { } from && session.EndLevel is { } to
            ? $"{from}% → {to}%"
            : session.StartLevel is { } only
                ? $"from {only}%"
                : session.EndLevel is { } ended
                    ? $"to {ended}%"
                    : "";

        return new Row(
            isCharging,
            session.IsOngoing,
            title,
            session.Duration(now) is { } d ? Duration(d) : null,
            string.Join(" · ", new[] { when, moved }.Where(t => t.Length > 0)),
            measurements);
    }

}
