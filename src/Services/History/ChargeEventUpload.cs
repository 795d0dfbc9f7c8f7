using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenbeTro.Services.History;

/// <summary>Deciding which recorded events still need sending, and the wire shape of one.</summary>
/// <remarks>
/// Split out from <see cref="ChargeEventUploader"/> so the pending-set and serialisation rules are
/// testable without a network, a key or a store.
///
/// <para>One window is shared by the local timeline and the server: 30 days, so a reinstall replays
/// as much as the server could still hold. A failed upload leaves the cursor where it was, and the
/// next attempt resends the same range.</para>
/// </remarks>
internal static class ChargeEventUpload
{
    /// <summary>
    /// The same window bounds the timeline that is kept locally, so nothing older than this is ever
    /// offered for upload.
    /// </summary>
    internal static readonly TimeSpan Window = TimeSpan.FromDays(30);

    /// <summary>
    /// One request's worth, so a large backlog drains across consecutive requests rather than one
    /// oversized batch.
    /// </summary>
    internal const int MaxBatch = 500;

    /// <summary>The events still to send: inside the window, and strictly after <paramref name="uploadedThrough"/>.</summary>
    /// <remarks>Oldest first, so a backlog drains in order and the cursor only advances by what succeeded.</remarks>
    internal static List<ChargeEvent> Pending(
        IEnumerable<ChargeEvent> events, DateTimeOffset? uploadedThrough, DateTimeOffset now)
    {
        // Both ends are inclusive, so an event exactly 30 days old is still sent and future-dated
        // events wait until their time comes.
        var oldest = now - Window;
        return events
            .Where(e => e.Date >= oldest && e.Date <= now)
            // The cursor is stored in whole milliseconds, so events are compared at that precision.
            .Where(e => uploadedThrough is not { } through || e.Date.ToUnixTimeMilliseconds() > through.ToUnixTimeMilliseconds())
            .OrderBy(e => e.Date)
            .Take(MaxBatch)
            .ToList();
    }

    /// <summary>
    /// The wire shape of one event. <c>at</c> is whole Unix seconds.
    /// </summary>
    internal static Dictionary<string, object?> Wire(ChargeEvent e)
    {
        // Any kind other than ChargingStarted is sent as "stopped". Whole seconds drop the
        // sub-second part, while the cursor keeps milliseconds.
        var wire = new Dictionary<string, object?>
        {
            ["at"] = e.Date.ToUnixTimeSeconds(),
            ["kind"] = e.Kind == ChargeEventKind.ChargingStarted ? "started" : "stopped",
            ["level"] = e.BatteryLevel,
            ["target"] = e.Target,
            ["low_power"] = e.LowPower,
        };
        // The session key is left out entirely, rather than sent as null, when the event carries
        // no stats.
        if (e.Session is { } session) wire["session"] = WireSession(session);
        return wire;
    }

    /// <summary>The optional <c>session</c> object, with its nine keys.</summary>
    internal static Dictionary<string, object?> WireSession(ChargeSessionStats s) => new()
    {
        ["samples"] = s.Samples,
        ["avg_volts"] = s.AvgVolts,
        ["avg_amps"] = s.AvgAmps,
        ["avg_temp_c"] = s.AvgTempC,
        ["max_temp_c"] = s.MaxTempC,
        ["thermal_state"] = s.ThermalState,
        ["health_pct"] = s.HealthPct,
        ["health_source"] = s.HealthSource,
        ["health_status"] = s.HealthStatus,
    };
}
