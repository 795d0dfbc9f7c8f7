namespace ZenbeTro.Engines;

/// <summary>Identifies one connected BLE link.</summary>
internal readonly record struct SchedulerResumeSession(
    object? Connection,
    UInt64 DeviceAddress,
    long LinkGeneration)
{
    /// <summary>
    /// A session with no connection never matches, not even itself, so an unbound pill can never
    /// match the live plan.
    /// </summary>
    internal bool SameAs(SchedulerResumeSession other) =>
        this.Connection is not null &&
        ReferenceEquals(this.Connection, other.Connection) &&
        this.DeviceAddress == other.DeviceAddress &&
        this.LinkGeneration == other.LinkGeneration;
}

/// <summary>One fully bound resume-pill face: the exact occurrence and session it names.</summary>
internal readonly record struct SchedulerResumeBinding(
    object? Connection,
    UInt64 DeviceAddress,
    long LinkGeneration,
    long SkipGeneration,
    DateTime? Occurrence,
    int TopUpLevel,
    bool Skipped,
    int? BaseLevel = null)
{
    internal SchedulerResumeSession Session =>
        new(this.Connection, this.DeviceAddress, this.LinkGeneration);

    /// <summary>
    /// Every field must agree, so a new skip generation, occurrence, level or link reconnect makes
    /// earlier dismissals and completions stale.
    /// </summary>
    internal bool Matches(SchedulerResumeBinding other) =>
        this.Session.SameAs(other.Session) &&
        this.SkipGeneration == other.SkipGeneration &&
        this.Occurrence == other.Occurrence &&
        this.TopUpLevel == other.TopUpLevel &&
        this.BaseLevel == other.BaseLevel &&
        this.Skipped == other.Skipped;
}

/// <summary>
/// Pure decisions behind the resume pill. The UI reports relationships between
/// the pill it rendered and the current plan; this policy owns every visibility
/// and retry threshold.
/// </summary>
internal static class SchedulerResumeRules
{
    internal static bool IsVisible(
        bool schedulerEnabled,
        bool manuallySkipped,
        bool active,
        bool hasNextOccurrence,
        bool dismissed) =>
        schedulerEnabled && manuallySkipped &&
        (active || hasNextOccurrence) && !dismissed;

    /// <summary>
    /// A disconnect or load failure may already have reset the visible pill, so
    /// the shown binding itself is the authority for a late completion.
    /// </summary>
    internal static bool IsStillShown(
        SchedulerResumeBinding shown,
        SchedulerResumeBinding live) =>
        shown.Skipped && shown.Matches(live);

    internal static bool CanRecheckDueTopUp(
        SchedulerResumeBinding shown,
        SchedulerResumeBinding live,
        bool schedulerEnabled,
        bool dueToStart,
        uint? batteryPercent)
    {
        // Recheck only an unskipped, fully bound occurrence with a 1–100 target that the battery
        // is still below; a null battery reading never rechecks.
        return schedulerEnabled && dueToStart && !shown.Skipped &&
            shown.DeviceAddress != 0 &&
            shown.Occurrence is not null &&
            shown.TopUpLevel is > 0 and <= 100 &&
            batteryPercent is { } percent && percent < shown.TopUpLevel &&
            shown.Matches(live);
    }

    internal const string FallbackSubtitle = "Manually stopped • Ready to resume";

    internal static string Subtitle(
        int targetLevel,
        int? baseLevel,
        int currentLevel,
        long? secondsUntilStart)
    {
        if (targetLevel <= 0) return FallbackSubtitle;
        if (secondsUntilStart is not { } seconds)
            return "Resume scheduled charging";

        // Falling below the base level takes priority over the scheduled target caption.
        if (baseLevel is { } dailyLevel && currentLevel < dailyLevel)
            return $"Resume charging to {dailyLevel}% (base level)";

        if (currentLevel >= targetLevel)
            return "Resume scheduled charging";
        // A start time already reached or passed reads "now" instead of a countdown.
        if (seconds <= 0)
            return $"Resume charging to {targetLevel}% now";

        var hours = seconds / 3600;
        var minutes = seconds % 3600 / 60;
        return hours > 0
            ? $"Resume charging to {targetLevel}% in {hours}h {minutes}m"
            : $"Resume charging to {targetLevel}% in {minutes}m";
    }
}
