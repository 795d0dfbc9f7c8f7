namespace ZenbeTro.Engines;

/// <summary>
/// Pure charging decisions.
/// </summary>
internal static class DesktopChargingPolicy
{
    internal const int DefaultEstimationBufferSeconds = 5 * 60;
    internal const int DefaultGraceSeconds = 60 * 60;
    internal const int DefaultBaseEnforcementSeconds = 8 * 60 * 60;

    internal const int MinimumManualLimit = 0;
    internal const int MaximumManualLimit = 100;

    internal static bool IsLaptopService(Guid uuid)
        => uuid == new Guid("0000ffd6-0000-1000-8000-00805f9b34fb");

    // Full power needs a laptop service with firmware 19 or newer.
    internal static bool CanStartFullPower(bool laptop, int? firmware, bool halfPower)
        => laptop && firmware >= 19 && !halfPower;

    // Desktops always use estimated timers; laptops only on firmware 1 to 18.
    // An unknown laptop firmware does not.
    internal static bool UsesLegacyEstimatedTimers(bool laptop, int? firmware)
        => laptop ? firmware is >= 1 and < 19 : true;

    // STAT is amps/volts; anything else is rejected.
    internal static bool TryReadStat(string? payload, out double amps, out double volts)
    {
        // Outputs are zeroed first, so a rejected payload never leaves a partial parse behind.
        amps = volts = 0;
        var parts = payload?.Split('/');
        // Exactly one '/' is required. "1.5/20" gives 1.5 A and 20 V (30 W). A product over 300, a
        // negative value, NaN or infinity fails.
        return parts is { Length: 2 }
            && double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out amps)
            && double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out volts)
            && double.IsFinite(amps) && double.IsFinite(volts)
            && amps >= 0 && volts >= 0 && amps * volts <= ChargingProfileRecorder.MaxWatts;
    }

    /// <summary>OUTPUT applies to the device's current link, reports on, and
    /// the fleet is not stopped.</summary>
    internal static bool CanTrackLimitCut(long liveLink, long? outputReportLink, bool? outputOn, bool fleetStopped)
        => outputReportLink == liveLink && outputOn is true && !fleetStopped;

    /// <summary>
    /// An unknown OUTPUT state (null) still counts as applied; only a reported off cancels the
    /// hold.
    /// </summary>
    internal static bool IsBufferedHoldApplied(bool holdRequested, bool reportedBasic, bool? outputOn)
        => holdRequested && reportedBasic && outputOn is not false;

    // Physical transport is injected.
    internal static async Task<bool> RestoreBufferedHoldAsync(
        bool laptop, Func<string, Task<bool>> sendAndConfirm)
    {
        // The first command must be confirmed before anything else is sent.
        if (!await sendAndConfirm("AT+PDMO1")) return false;
        // Laptops repeat the first command after the second. Short-circuiting stops at the first
        // unconfirmed send.
        var released = await sendAndConfirm("AT+PIO21") && (!laptop || await sendAndConfirm("AT+PDMO1"));
        if (released) return true;
        // Sent when the release fails; its result is ignored and false is returned either way.
        await sendAndConfirm("AT+PIO20");
        return false;
    }

    /// <summary>One battery status sentence. OUTPUT is the user's request;
    /// the pack's verdict decides whether current is charging the pack.</summary>
    internal static DesktopChargingStatus Status(
        bool requested, bool bufferedHoldApplied, bool? packCharging, bool materialPower,
        bool hasBatteryLevel = true)
        => !requested
            ? bufferedHoldApplied && packCharging is false
                ? DesktopChargingStatus.BufferedDischarge
                : DesktopChargingStatus.Paused
            : packCharging == true
                ? DesktopChargingStatus.Charging
                : materialPower
                    ? DesktopChargingStatus.PoweringComputer
                    : hasBatteryLevel ? DesktopChargingStatus.Waiting
                    : DesktopChargingStatus.BatteryUnavailable;

    // Restart threshold(0% when the limit is under the drop).
    internal static int RestartLevel(int chargeLimit, int allowedDrop)
        => Math.Max(0, chargeLimit - allowedDrop);

    // Resting-state caption naming when drain resumes. At a 0% limit the
    // device pins at zero and never climbs back, so "will resume" would be
    // a promise it cannot keep.
    internal static string ResumeDetail(int chargeLimit, int allowedDrop)
        => chargeLimit <= 0
            ? "Charge limit is 0%"
            : RestartLevel(chargeLimit, allowedDrop) is var level and not 0
                ? $"Will resume below {level}%" : "Will resume at 0%";

    // Stored values are snapped to whole steps, midpoints rounded away from
    // zero, and clamped to their range.
    internal static int ResolveEstimationBufferSeconds(int stored) => SnapSeconds(stored, 60, 0, 1800);
    /// <summary>
    /// Example: 450 s is 1.5 steps, which rounds away from zero to 2 steps, giving 600 s. 9000 s
    /// clamps to 7200.
    /// </summary>
    internal static int ResolveGraceSeconds(int stored) => SnapSeconds(stored, 5 * 60, 0, 7200);
    /// <summary>
    /// Zero or negative falls back to the 8-hour default. Other values snap to whole hours between
    /// 1 and 24, so 5400 s gives 2 hours.
    /// </summary>
    internal static TimeSpan ResolveBaseWindow(int stored) =>
        TimeSpan.FromSeconds(stored <= 0 ? DefaultBaseEnforcementSeconds
            : SnapSeconds(stored, 60 * 60, 60 * 60, 24 * 3600));
    /// <summary>
    /// Dividing as double avoids integer truncation before rounding. The clamp runs after snapping.
    /// </summary>
    private static int SnapSeconds(int value, int step, int min, int max)
        => Math.Clamp((int)Math.Round(value / (double)step, MidpointRounding.AwayFromZero) * step, min, max);

    # region Weekly scheduler decisions

    /// <summary>
    /// True while an upcoming occurrence is inside the configured window.
    /// <paramref name="occurrence"/> of null (no weekly entry is due) is
    /// never in window.
    /// </summary>
    internal static bool InBaseWindow(DateTime now, DateTime? occurrence, int configuredSeconds)
        => occurrence is { } d && d > now && d - now <= ResolveBaseWindow(configuredSeconds);

    /// <summary>The fixed charge lead: the estimate as charge time,
    /// padded by the wear buffer. Never negative.</summary>
    internal static double TopUpLeadSeconds(double secondsToCharge, int bufferSeconds)
        => Math.Max(0, Math.Max(0, secondsToCharge) + bufferSeconds);

    /// <summary>
    /// One-time and recurring share this gate; one implementation cannot drift
    /// between schedule kinds. Starts when inside the due grace or when the
    /// lead window before the due time has been reached.
    /// </summary>
    internal static bool ShouldStartTopUp(double secondsToNext, double secondsToCharge,
        int bufferSeconds, int graceSeconds)
        => secondsToNext >= -graceSeconds && secondsToNext <= TopUpLeadSeconds(secondsToCharge, bufferSeconds);

    /// <summary>Seconds until the charge lead starts, rounded down.
    /// Clamps to 0.</summary>
    internal static long SecondsUntilChargeStarts(double secondsToTarget, double secondsToCharge,
        int bufferSeconds)
        => (long)Math.Max(0, Math.Floor(secondsToTarget - TopUpLeadSeconds(secondsToCharge, bufferSeconds)));

    /// <summary>
    /// A one-time workflow's terminal condition: its target has arrived and
    /// the top-up it started is done — battery at or above its target, or
    /// the hold gone.
    /// </summary>
    internal static bool OneTimeScheduleFinished(DateTime now, DateTime target,
        uint battery, int topUp, TimeSpan hold)
        => now >= target && (battery >= topUp || now >= target + hold);

    /// <summary>
    /// True while this occurrence's top-up run is still in effect. Ended by
    /// time alone.
    /// </summary>
    internal static bool IsWithinGrace(DateTime now, DateTime target, int graceSeconds)
        => now <= target || now < HoldEnd(target, graceSeconds);

    /// <summary>The instant the hold expires.</summary>
    internal static DateTime HoldEnd(DateTime target, int graceSeconds)
        => target.AddSeconds(Math.Max(0, graceSeconds));

    /// <summary>At least one millisecond.</summary>
    internal static TimeSpan HoldRemaining(DateTime now, DateTime target, int graceSeconds)
        => TimeSpan.FromMilliseconds(Math.Max(1, (HoldEnd(target, graceSeconds) - now).TotalMilliseconds));

    private static DateTime ResolveWeeklyTime(DateTime wallTime, DateTimeKind clockKind, TimeZoneInfo timeZone)
    {
        // Local or unspecified clocks keep the wall time as it is; only a UTC clock needs zone
        // conversion.
        if (clockKind != DateTimeKind.Utc) return wallTime;
        // Unspecified kind makes TimeZoneInfo read the value as a time in timeZone, not as UTC or
        // machine-local time.
        wallTime = DateTime.SpecifyKind(wallTime, DateTimeKind.Unspecified);
        // A time inside a spring-forward gap is pushed forward by the offset change across the
        // transition. With a 60-minute gap, 02:30 becomes 03:30.
        if (timeZone.IsInvalidTime(wallTime))
            wallTime += timeZone.GetUtcOffset(wallTime.AddDays(1)) - timeZone.GetUtcOffset(wallTime.AddDays(-1));
        if (timeZone.IsAmbiguousTime(wallTime)) {
            var offsets = timeZone.GetAmbiguousTimeOffsets(wallTime);
            // The larger of the two offsets gives the earlier UTC instant, which is the first
            // reading of the repeated hour.
            return new DateTimeOffset(wallTime, offsets[0] > offsets[1] ? offsets[0] : offsets[1]).UtcDateTime;
        }
        return TimeZoneInfo.ConvertTimeToUtc(wallTime, timeZone);
    }

    /// <summary>
    /// Next due weekday/time for a weekly workflow, at minute resolution.
    /// <paramref name="graceSeconds"/> only decides whether a time already being
    /// served still counts as the current occurrence. Weekly times are
    /// wall-clock by design: spring-forward gaps move forward by the gap,
    /// fall-back overlaps use the earlier reading.
    /// </summary>
    internal static DateTime NextWeeklyOccurrence(DateTime now, int dayOfWeek, int hour, int minute,
        int graceSeconds = 0, TimeZoneInfo? timeZone = null)
    {
        timeZone ??= TimeZoneInfo.Local;
        var local = now.Kind == DateTimeKind.Utc
            ? TimeZoneInfo.ConvertTimeFromUtc(now, timeZone) : now;
        // Adding 7 before the modulo keeps the result in 0..6 when the weekday is earlier in the
        // week. 0 means today.
        var daysUntil = ((dayOfWeek - (int)local.DayOfWeek) + 7) % 7;
        var wall = local.Date.AddDays(daysUntil).AddHours(hour).AddMinutes(minute);
        var clock = ResolveWeeklyTime(wall, now.Kind, timeZone);
        // If this week's time is still ahead, last week's time is tried as the occurrence possibly
        // still being served.
        var daysAgo = clock <= now ? 0 : -7;
        var candidate = daysAgo == 0 ? clock : ResolveWeeklyTime(wall.AddDays(daysAgo), now.Kind, timeZone);
        // The candidate is kept while it is within grace. Otherwise the result is this week's time
        // if it is still ahead, else the same time next week.
        return IsWithinGrace(now, candidate, graceSeconds)
            ? candidate
            : daysAgo == -7 ? clock : ResolveWeeklyTime(wall.AddDays(7), now.Kind, timeZone);
    }

    /// <summary>
    /// Schedule times display in the PC's own clock, wherever their kind
    /// came from.
    /// </summary>
    internal static DateTime ScheduleDisplayTime(DateTime time)
        => time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;

    /// <summary>Reads a pinned schedule time in the kind of the given clock.</summary>
    internal static DateTime ReadPinnedScheduleTime(DateTime time, DateTime clock)
        => clock.Kind == DateTimeKind.Utc ? time.ToUniversalTime() : time;

    # endregion

    /// <summary>
    /// True when the next-started recurring occurrence may preempt a
    /// recurring hold whose target has already passed.
    /// </summary>
    internal static bool UpcomingPreempts(double secondsToRecent, double secondsToUpcoming,
        double secondsToCharge, int bufferSeconds, int graceSeconds)
        => secondsToRecent < 0 && secondsToUpcoming >= 0
            && ShouldStartTopUp(secondsToUpcoming, secondsToCharge, bufferSeconds, graceSeconds);

    internal enum RecurringHoldAction { Keep, Switch, End }

    /// <summary>
    /// Ends once the engaged target is out of grace. Switches only to an unpinned next occurrence
    /// later than both now and the engaged target. Otherwise keeps the hold.
    /// </summary>
    internal static RecurringHoldAction StepRecurringHold(DateTime now, DateTime engaged,
        DateTime? next, bool nextIsPinned, int graceSeconds)
        => !IsWithinGrace(now, engaged, graceSeconds) ? RecurringHoldAction.End
            : !nextIsPinned && next is { } n && n > now && n > engaged ? RecurringHoldAction.Switch
            : RecurringHoldAction.Keep;

    /// <summary>
    /// The finished target only when it was recorded for the current device.
    /// </summary>
    internal static DateTime? FinishedTargetForDevice(
        DateTime? finished, ulong? finishedDevice, ulong currentDevice)
        => finished is { } t && finishedDevice == currentDevice ? t : null;

    /// <summary>0-100 only.</summary>
    internal static bool IsAcceptableManualLimit(int limit)
        => limit is >= MinimumManualLimit and <= MaximumManualLimit;

    /// <summary>
    /// Out-of-range stored limits are clamped, not rejected, so the cast to uint never sees a
    /// negative.
    /// </summary>
    internal static uint EffectiveManualLimit(int stored)
        => (uint)Math.Clamp(stored, MinimumManualLimit, MaximumManualLimit);

    internal static int ResolveBaseLimit(int stored, int topUp)
        => Math.Clamp(stored, 0, topUp);

    /// <summary>Desktop battery state machine.
    /// <paramref name="level"/> of null means the controller could not read a
    /// battery figure. InitialStart and RestartStart are mutually exclusive.
    /// When <paramref name="bufferedHoldApplied"/> is true, the pack is not
    /// treated as charging and no initial start is made.</summary>
    internal static ChargeDecision DecideCharge(
        uint? level, bool isCharging, bool schedulerActive, bool initialDecision,
        uint target, int allowedDrop, int schedulerDrop, bool bufferedHoldApplied = false)
    {
        // A null WantsCharge differs from false: the level is unknown, and no command follows
        // either way.
        if (level is not { } current)
            return new ChargeDecision(null, false, false, false, false, false); // unknown level, no command
        // While a buffered hold is applied, a charging report is ignored.
        isCharging = isCharging && !bufferedHoldApplied;

        var wantsCharge = false;
        var targetReached = false;
        var schedulerStart = false;
        var initialStart = false;
        var restartStart = false;
        var full = false;

        if (isCharging) {
            if (current < target) wantsCharge = true;
            else targetReached = true;
        } else if (current < 100) {
            // A scheduler start is checked first and uses its own drop. uint minus int is computed
            // as long, so it cannot wrap. Example: target 80 with drop 5 starts below 75.
            if (schedulerActive && current < target - schedulerDrop)
                wantsCharge = schedulerStart = true;
            else if (initialDecision && !bufferedHoldApplied && current < target)
                wantsCharge = initialStart = true;
            else if (target > 0 && (current == 0 || current < RestartLevel((int)target, allowedDrop)))
                wantsCharge = restartStart = true;
        }

        // A charging pack at 100% overrides the earlier decision: stop and mark Full.
        // TargetReached keeps its earlier value.
        if (isCharging && current == 100) {
            wantsCharge = false;
            full = true;
        }

        return new ChargeDecision(wantsCharge, targetReached, schedulerStart,
            initialStart, restartStart, full);
    }

    internal readonly record struct ChargeDecision(
        bool? WantsCharge,
        bool TargetReached,
        bool SchedulerStart,
        bool InitialStart,
        bool RestartStart,
        bool Full);
}
