namespace ZenbeTro.Services.SoundAlarm;

public readonly record struct SoundAlarmTile(
    SoundAlarmTileKind Kind,
    string Title,
    string Subtitle)
{
    /// <summary>True when the tile shows the alarm caption and status rather
    /// than ordinary power controls.</summary>
    public bool ShowsAlarm => Kind != SoundAlarmTileKind.Power;
}

public static class SoundAlarmTilePolicy
{
    private const string Caption = "Sound Alarm";
    private const string TargetReachedTitle = "Target Reached";

    /// <summary>
    /// Ordinary power controls while the alarm is off or the control engine is
    /// running; otherwise the alarm state for the current charge level.
    /// </summary>
    public static SoundAlarmTile Evaluate(
        bool alarmEnabled,
        bool controlEngineRunning,
        bool charging,
        uint level,
        int target)
    {
        if (!alarmEnabled || controlEngineRunning)
            return new SoundAlarmTile(SoundAlarmTileKind.Power, string.Empty, string.Empty);

        // Battery percent above 100 marks an invalid reading and always yields the Ready tile.
        bool validLevel = level <= 100;

        // A valid reading at or above the target while charging shows TargetReached, e.g. 91%
        // against 90%.
        if (charging && validLevel && level >= target)
            return new SoundAlarmTile(SoundAlarmTileKind.TargetReached, TargetReachedTitle, $"{level}% • Unplug Now");

        if (charging && validLevel)
            return new SoundAlarmTile(SoundAlarmTileKind.Monitoring, Caption, $"Monitoring • {target}%");

        return new SoundAlarmTile(SoundAlarmTileKind.Ready, Caption, $"Ready • {target}%");
    }

    /// <summary>
    /// May the poll sound the alarm? Pure, so every gate is exercised without
    /// WPF or a real battery.
    /// </summary>
    public static bool AlertIsDue(
        bool charging,
        uint level,
        int target,
        bool bleLinkUp,
        bool reconnectGraceActive,
        bool cycleLatched)
        => charging
        && level <= 100
        && level >= target
        && !bleLinkUp
        && !reconnectGraceActive
        && !cycleLatched;

    /// <summary>
    /// One monitor poll, pure. A missing reading keeps the cycle latch (a
    /// battery-service hiccup must not rearm the sound). Charging stopping
    /// clears it so the next cycle sounds. While BLE is up nothing sounds, a
    /// level already at the target stays latched, and the reconnect grace
    /// restarts.
    /// </summary>
    public static SoundAlarmPollStep PollStep(
        bool readingValid,
        uint level,
        bool charging,
        int target,
        bool bleLinkUp,
        bool graceActive,
        bool cycleLatched)
    {
        // An invalid reading keeps the latch as it was and neither alerts nor restarts the grace.
        if (!readingValid) return new SoundAlarmPollStep(false, cycleLatched, false);
        // Stopping charging clears the latch, so the next charging cycle can sound again.
        if (!charging) return new SoundAlarmPollStep(false, false, false);

        if (bleLinkUp)
        {
            // Reaching the target while BLE is up latches the cycle, so disconnecting later in the
            // same cycle stays silent.
            bool latch = cycleLatched || level >= target;
            // RestartGrace is set on every BLE-up poll, so the grace window runs 30 seconds from
            // the last connected poll.
            return new SoundAlarmPollStep(false, latch, true);
        }

        bool due = AlertIsDue(true, level, target, false, graceActive, cycleLatched);
        // Once due, the step latches, so the next poll in this cycle returns Due false.
        return new SoundAlarmPollStep(due, cycleLatched || due, false);
    }
}

public readonly record struct SoundAlarmPollStep(
    bool Due,
    bool CycleLatched,
    bool RestartGrace);
