using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenbeTro.Services.History;

/// <summary>
/// One bar in the live timeline, derived purely from the recorded events (a port of the
/// macOS app's `ChargeSessions`).
/// </summary>
/// <remarks>
/// No separate session store is persisted — sessions are re-derived from the events, so they
/// always agree with what the log says and need no cleanup or migration. Split out from
/// <see cref="ChargeEventStore"/> to keep the pure derivation apart from the file I/O.
/// <c>Kind</c> is the state the session was in AFTER its start event.
/// </remarks>
internal sealed record ChargeSession(
    ChargeSession.SessionKind Kind,
    DateTimeOffset? Start,
    DateTimeOffset? End,
    int? StartLevel,
    int? EndLevel,
    bool Buffered,
    ChargeSessionStats? Stats = null)
{
    /// <summary>Whether the session is still current (nothing after its start).</summary>
    internal bool IsOngoing => End is null;

    /// <summary>The length of a finished interval, or the time from its start to <paramref name="now"/> for the session still current.</summary>
    internal TimeSpan? Duration(DateTimeOffset now)
        => Start is { } start ? (End ?? now) - start : null;

    /// <summary>
    /// Names the state a session is in, so it covers only the two states an event can leave the
    /// battery in.
    /// </summary>
    internal enum SessionKind { Charging, Discharging }
}

/// <summary>Derivation of the timeline and the cumulative totals from the recorded events.</summary>
internal static class ChargeSessions
{
    /// <summary>
    /// Returns the bars newest first, each one spanning from one recorded change to the next, with
    /// a leading bar for the stretch before the first change; an empty or all-future history gives
    /// an empty list.
    /// </summary>
    internal static List<ChargeSession> Sessions(
        IEnumerable<ChargeEvent> events, DateTimeOffset now, TimeSpan span,
        ChargeSessionStats? live = null)
    {
        // Any kind other than ChargingStarted counts as discharging.
        static ChargeSession.SessionKind KindAfter(ChargeEvent e) =>
            e.Kind == ChargeEventKind.ChargingStarted
                ? ChargeSession.SessionKind.Charging
                : ChargeSession.SessionKind.Discharging;

        // A bar is kept if it ends at or after this instant, so one that began before the window
        // but runs into it still shows.
        var windowStart = now - span;

        // The recorded order can carry duplicates: the window drops a start whose matching
        // stop fell outside it, exposing a second consecutive start in the snapshot. Collapse
        // consecutive events of the same kind into the first of them.
        var collapsed = new List<ChargeEvent>();
        // Events after now are ignored, so a clock that stepped back cannot produce a bar that
        // starts in the future.
        foreach (var e in events.OrderBy(e => e.Date).Where(e => e.Date <= now))
        {
            // Only the first of a run of same-kind events is kept; later duplicates never move a
            // bar's start.
            if (collapsed.Count == 0 || collapsed[^1].Kind != e.Kind)
                collapsed.Add(e);
        }
        if (collapsed.Count == 0) return [];

        // The leading bar has no start and no start level, and it is buffered only when the first
        // change was a stop flagged low-power.
        var first = collapsed[0];
        // The stretch before the first recorded change was in the opposite state.
        var sessions = new List<ChargeSession>
        {
            new(KindAfter(first) == ChargeSession.SessionKind.Charging
                    ? ChargeSession.SessionKind.Discharging
                    : ChargeSession.SessionKind.Charging,
                null, first.Date, null, first.BatteryLevel,
                first.Kind != ChargeEventKind.ChargingStarted && first.LowPower),
        };
        // Each collapsed event opens a bar that the next event closes; the last bar stays open and
        // is the ongoing session.
        for (var i = 0; i < collapsed.Count; i++)
        {
            var start = collapsed[i];
            // A null stop marks the ongoing session: End is null, and the caller's live tally
            // stands in for the recorded stats.
            var stop = i + 1 < collapsed.Count ? collapsed[i + 1] : null;
            // A dip spans a stop and the matching start; either side records the buffer flags,
            // and a pair that disagrees reads as one dip rather than two broken bars.
            var buffered = start.Kind == ChargeEventKind.ChargingStopped ? start : stop;
            // The current session's measurements are its own still-accumulating tally, passed
            // in by the caller so the derived record stays a pure value
            var measured = stop is null ? live : stop.Session;
            sessions.Add(new ChargeSession(
                KindAfter(start), start.Date, stop?.Date, start.BatteryLevel, stop?.BatteryLevel,
                buffered?.LowPower ?? false, measured));
        }
        // Uses now for an open end, so the ongoing session is never dropped.
        sessions.RemoveAll(s => (s.End ?? now) < windowStart); // ended before the window
        // Reversed to newest first.
        sessions.Reverse();
        return sessions;
    }

    /// <summary>
    /// Total charging time in the window, built from timeline segments rather than from the session
    /// list.
    /// </summary>
    internal static TimeSpan ChargingTime(
        IEnumerable<ChargeEvent> events, DateTimeOffset now, TimeSpan span)
        => TimeIn(events, now, span, charging: true);

    internal static TimeSpan DischargingTime(
        IEnumerable<ChargeEvent> events, DateTimeOffset now, TimeSpan span)
        => TimeIn(events, now, span, charging: false);

    /// <summary>
    /// The segment bounds are treated as fractions of span; for example, a 30-day span with a
    /// segment from 0.5 to 0.6 adds 0.1 × 2,592,000 s, which is 259,200 s (3 days).
    /// </summary>
    private static TimeSpan TimeIn(
        IEnumerable<ChargeEvent> events, DateTimeOffset now, TimeSpan span, bool charging)
        => TimeSpan.FromSeconds(
            ChargeTimeline.Segments(events, now, span)
                .Where(s => s.Charging == charging)
                .Sum(s => (s.End - s.Start) * span.TotalSeconds));
}
