/*
 * Converts timestamped BLE power readings into per-minute external power samples and saves them
 * into a device's power profile. It also provides small lock-guarded holders for link ownership
 * and pending power-mode requests, plus the command sequences that resume a pending mode.
 * ExternalPowerRecorder integrates energy between consecutive accepted readings and stops itself
 * on low power or on too long a gap. ExternalPowerRecordingSession wraps it under one lock and
 * writes each sample into the profile's Data list by minute index. It saves the whole profile list
 * when a new minute starts, and on pause, chart-mode change or stop. Each save is checked against
 * the last saved JSON snapshot, so an outside change to the profiles ends the recording.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZenbeTro.Settings.Structures;
using DeviceSettingsStructure = ZenbeTro.DeviceSettingsStructure;
using Newtonsoft.Json.Linq;
using Serilog;

namespace ZenbeTro.Engines;

/// <summary>Turns observations from the device's single BLE post-connect stream into external power samples without interpolating across lost observations.</summary>
public sealed class ExternalPowerRecorder
{
    /// <summary>
    /// last is the timestamp of the last accepted reading, and previousWatts is its power, used as
    /// the left edge of the next trapezoid. elapsedSeconds counts only integrated intervals, so
    /// time spent paused is excluded.
    /// </summary>
    private DateTimeOffset? last; private double wattSeconds, elapsedSeconds, previousWatts;
    private readonly TimeSpan maximumGap;
    /// <summary>
    /// Running sum and count used to average the readings that fall within the current minute
    /// bucket.
    /// </summary>
    private double sumWatts; private int count;
    /// <summary>
    /// Set by Resume so that the first interval after a pause is neither integrated nor counted.
    /// </summary>
    private bool skipNextInterval;
    public bool IsRecording { get; private set; }
    public bool IsPaused { get; private set; }

    public string StopReason { get; private set; } = "";
    public ExternalPowerRecorder() : this(TimeSpan.FromSeconds(70)) { }
    public ExternalPowerRecorder(TimeSpan maximumGap)
    {
        // Zero or negative gaps are rejected.
        if (maximumGap <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(maximumGap));
        this.maximumGap = maximumGap;
    }
    /// <summary>
    /// previousWatts is not reset here, but it is only read while last has a value, and last is
    /// null after Start.
    /// </summary>
    public void Start() { last = null; wattSeconds = sumWatts = elapsedSeconds = 0; IsPaused = false; skipNextInterval = false; StopReason = ""; minute = -1; count = 0; IsRecording = true; }
    public void Stop() { IsRecording = false; IsPaused = false; }
    public void Stop(string reason) { StopReason = reason ?? ""; Stop(); }
    public void Pause() { if (IsRecording) IsPaused = true; }
    public void Resume()
    {
        if (!IsRecording || !IsPaused) return;
        IsPaused = false;
        skipNextInterval = true;
    }
    /// <summary>
    /// Index of the minute currently being averaged; -1 forces a reset on the first accepted
    /// reading.
    /// </summary>
    private int minute = -1;
    public bool Observe(DateTimeOffset at, double watts, double volts, double amps, out int index, out DeviceSettingsStructure.ExternalPowerSample sample)
    {
        index = 0; sample = null;
        // Readings that are non-finite, negative or not strictly later than the last one are
        // dropped without changing any state. Readings that arrive while paused or stopped are
        // dropped the same way.
        if (!IsRecording || IsPaused || !double.IsFinite(watts) || !double.IsFinite(volts) || !double.IsFinite(amps) || watts < 0 || volts < 0 || amps < 0 || (last.HasValue && at <= last.Value)) return false;
        // Any reading below 0.2 W, including zero, ends the recording and is not counted.
        if (watts < .2) { StopReason = "Recording stopped because power fell below 0.2 W."; Stop(); return false; }
        if (last.HasValue && !skipNextInterval)
        {
            double seconds = (at - last.Value).TotalSeconds;
            // With the default 70 s gap, a reading 71 s after the previous one stops the recording
            // rather than bridging the missing span.
            if (seconds > maximumGap.TotalSeconds)
            {
                StopReason = "Recording stopped because power readings were interrupted.";
                Stop(); return false;
            }
            // Trapezoid rule, for example 10 W followed by 12 W five seconds later adds
            // (10+12)×0.5×5 = 55 W·s.
            wattSeconds += (previousWatts + watts) * .5 * seconds;
            elapsedSeconds += seconds;
        }
        skipNextInterval = false;
        last = at; previousWatts = watts;
        // The bucket comes from integrated time, not from wall-clock time, so 125 s of counted
        // time gives index 2 regardless of any pauses.
        index = (int)(elapsedSeconds / 60);
        if (index != minute) { minute = index; sumWatts = 0; count = 0; }
        sumWatts += watts; count++;
        // Duration is truncated to whole seconds and WattHours is watt-seconds divided by 3600.
        // Watts is the mean for this minute, while Volts and Amps come from the latest reading
        // only.
        sample = new DeviceSettingsStructure.ExternalPowerSample { Duration = (long)elapsedSeconds, WattHours = wattSeconds / 3600, Watts = sumWatts / count, Volts = volts, Amps = amps };
        return true;
    }
}
internal sealed class ExternalPowerRecordingSession
{
    /// <summary>
    /// expected holds the JSON of the profiles as last read or saved, and serves as the baseline
    /// each save must still match.
    /// </summary>
    private readonly SettingsManager settings; private readonly ExternalPowerRecorder recorder; private readonly ulong address; private readonly long generation; private readonly int profileIndex, selection; private readonly List<DeviceSettingsStructure.ExternalPowerProfile> profiles; private JToken expected;
    private readonly object gate = new(); private bool dirty; private int lastCommittedMinute = -1;
    private ExternalPowerRecordingSession(SettingsManager settings, ulong address, long generation, int profileIndex, int selection, JToken expected, List<DeviceSettingsStructure.ExternalPowerProfile> profiles, int cadenceSeconds)
    {
        this.settings = settings; this.address = address; this.generation = generation; this.profileIndex = profileIndex; this.selection = selection; this.expected = expected; this.profiles = profiles;
        // The allowed gap is the resolved heartbeat cadence plus the response deadline.
        recorder = new(TimeSpan.FromSeconds(BleHeartbeatPolicy.Resolve(cadenceSeconds)) + BleHeartbeatPolicy.ResponseDeadline);
        recorder.Start();
    }
    public bool IsRecording { get { lock (gate) return recorder.IsRecording; } }
    public bool IsPaused { get { lock (gate) return recorder.IsPaused; } }
    public string StopReason { get { lock (gate) return recorder.StopReason; } }
    /// <summary>
    /// Pausing saves pending changes without advancing lastCommittedMinute.
    /// </summary>
    public void Pause() { lock (gate) { recorder.Pause(); Flush(lastCommittedMinute); } }
    public void Resume() { lock (gate) recorder.Resume(); }
    public bool SetChartMode(int mode)
    {
        lock (gate)
        {
            // Only modes 0, 1 and 2 are accepted. The return value is re-read after Flush because
            // a failed save stops the recorder.
            if (!recorder.IsRecording || mode < 0 || mode > 2) return false;
            // Associate the mode with the profile opened by Record; a later selection change cannot retarget it.
            profiles[profileIndex].ChartYmode = mode;
            dirty = true;
            Flush(lastCommittedMinute);
            return recorder.IsRecording;
        }
    }
    public static ExternalPowerRecordingSession TryStart(SettingsManager settings, ulong address, long generation, int profileIndex, int cadenceSeconds)
    {
        // Index 0, an out-of-range index, a null profile or a failed read all yield null instead
        // of a session.
        if (settings == null || profileIndex <= 0 || !settings.TryReadPowerProfiles(address, out var baseline, out var selection, out var profiles) || profileIndex >= profiles.Count || profiles[profileIndex] == null) return null;
        // Data is created if absent, so Observe can index into it.
        var profile = profiles[profileIndex]; profile.Data ??= [];
        return new ExternalPowerRecordingSession(settings, address, generation, profileIndex, selection, baseline, profiles, cadenceSeconds);
    }
    public void Observe(ChargingProfileRecorder.BleSession link, double amps, double volts)
    {
        lock (gate)
        {
            if (!recorder.IsRecording) return;
            // A reading from a different address or link generation ends the session and saves
            // what was already recorded.
            if (link.Address != address || link.Generation != generation) { StopAndFlush(); return; }
            // Power is computed as amps × volts before it is handed to the recorder.
            if (recorder.Observe(new DateTimeOffset(link.ArrivedUtc), amps * volts, volts, amps, out int index, out var sample))
            {
                // The list is padded with empty samples up to the index, so index 3 on a one-entry
                // list adds three entries.
                var data = profiles[profileIndex].Data;
                while (data.Count <= index) data.Add(new DeviceSettingsStructure.ExternalPowerSample());
                // ExtraFields already stored at this slot are carried over to the replacement
                // sample.
                sample.ExtraFields = data[index]?.ExtraFields;
                data[index] = sample; dirty = true;
                // A save happens once per new minute; later readings in the same minute stay dirty
                // until the next minute, pause, chart change or stop.
                if (index != lastCommittedMinute) Flush(index);
            }
            else if (!recorder.IsRecording) Flush(lastCommittedMinute); // audit terminal before consumer release
        }
    }
    public void Stop() { lock (gate) StopAndFlush(); }
    /// <summary>
    /// The recorder is stopped first, so a failed save can only replace the stop reason.
    /// </summary>
    private void StopAndFlush() { recorder.Stop(); Flush(lastCommittedMinute); }
    private void Flush(int index)
    {
        if (!dirty) return;
        // When the save fails, recording stops with its own reason and dirty stays set.
        if (!settings.TrySavePowerProfiles(address, expected, selection, profiles, selection))
        { recorder.Stop("Recording stopped because the profile changed or could not be saved."); return; }
        // The saved profiles become the new baseline for the next comparison.
        expected = JToken.FromObject(profiles); dirty = false; lastCommittedMinute = index;
    }

}
public sealed class ManagedAttachRecord
{
    private readonly object _gate = new();
    private object _engine;
    private ulong _address;

    /// <summary>Address published by verified physical-link ownership; zero while unpublished.</summary>
    public ulong PublishedAddress { get { lock (_gate) return _address; } }

    public void Clear()
    {
        lock (_gate) { _engine = null; _address = 0; }
    }

    /// <summary>
    /// Publish clears the record first, so any failed check leaves nothing published.
    /// </summary>
    public bool Publish(object attempt, object currentEngine, bool linkUp, bool disconnecting,
        ulong linkedAddress, ulong deviceAddress)
    {
        lock (_gate)
        {
            _engine = null; _address = 0;
            // The attempt must be the very same engine object that is current, compared by
            // reference.
            if (attempt == null || attempt != currentEngine) return false;
            if (deviceAddress == 0 || !linkUp || disconnecting || linkedAddress != deviceAddress) return false;
            _engine = attempt; _address = deviceAddress;
            return true;
        }
    }

    public ulong ManagedAddress(object currentEngine, bool linkUp, bool disconnecting, ulong linkedAddress)
    {
        lock (_gate)
        {
            // Returns zero once the published engine has been cleared or replaced.
            if (_engine == null || _engine != currentEngine) return 0;
            ulong current = ActiveDeviceAddress.Resolve(linkUp, disconnecting, linkedAddress);
            // The published address is returned only while ActiveDeviceAddress treats it as the
            // same device as the one resolved from the current link state.
            return ActiveDeviceAddress.IsSameDevice(_address, current) ? _address : 0;
        }
    }

}
internal readonly record struct PendingPowerModeRequest(ulong Address, PowerMode Mode, long Id);

internal sealed class PendingPowerModeSlot
{
    private readonly object gate = new();
    private PendingPowerModeRequest? current;
    private long lastId;

    internal PendingPowerModeRequest Set(ulong address, PowerMode mode)
    {
        lock (gate)
        {
            // The incrementing id makes every Set distinct, even for the same address and mode,
            // and it replaces any earlier request.
            current = new PendingPowerModeRequest(address, mode, ++lastId);
            return current.Value;
        }
    }

    internal PendingPowerModeRequest? Snapshot()
    {
        lock (gate) return current;
    }

    internal bool TryClear(PendingPowerModeRequest exact)
    {
        lock (gate)
        {
            // Record equality includes Id, so a stale copy cannot clear a newer request that has
            // the same address and mode.
            if (current == null || current != exact)
                return false;
            current = null;
            return true;
        }
    }

    internal void ClearFor(ulong address)
    {
        lock (gate)
        {
            // Clears any request for the address, whatever its mode or id.
            if (current is { } request && request.Address == address)
                current = null;
        }
    }
}
/// <summary>What one pending-mode resume must do once the supply exists.</summary>
internal readonly record struct PendingResumePlan(
    PowerMode Target,
    bool LivePdSupply,
    bool KnownCapableLaptop,
    bool SendPdmo1ForBasic,
    bool Laptop,
    int? Firmware,
    bool HalfPowerOnly,
    bool HalfPowerActive,
    IReadOnlyList<string> PassthroughResume);

/// <summary>Whether a pending-mode resume went ahead and which power mode it confirmed.</summary>
internal readonly record struct PendingResumeOutcome(bool Proceed, PowerMode? Confirmed);

/// <summary>
/// Applies a pending power mode by sending the adapter commands for its path and reports the
/// mode that was confirmed; any failed write refuses the resume.
/// </summary>
internal static class PendingPowerModeResume
{
    private static readonly PendingResumeOutcome Refused = new(false, null);

    internal static async Task<PendingResumeOutcome> RunAsync(
        PendingResumePlan plan,
        PendingStepWriter write,
        PendingRampRunner ramp,
        Action? onDirectFullWritten = null)
    {
        // On the basic path, the optional PDMO1 and HALF0 writes come before the passthrough
        // commands, and the result is confirmed as Basic.
        if (PowerModeResumeRules.PathFor(plan.Target, plan.LivePdSupply, plan.KnownCapableLaptop)
            == PowerModeResumeRules.ResumePath.Basic)
        {
            if (plan.SendPdmo1ForBasic && !await write("AT+PDMO1")) return Refused;
            if (plan.HalfPowerActive && !await write("AT+HALF0")) return Refused;
            if (!await WritePassthrough(plan.PassthroughResume, write)) return Refused;
            return new PendingResumeOutcome(true, PowerMode.Basic);
        }
        // Half power is used when it is the target or is forced by HalfPowerOnly, with the writes
        // in the order HALF1, passthrough, then PDMO2.
        if (plan.Target == PowerMode.HalfPD || plan.HalfPowerOnly)
        {
            if (!await write("AT+HALF1")) return Refused;
            if (!await WritePassthrough(plan.PassthroughResume, write)) return Refused;
            if (!await write("AT+PDMO2")) return Refused;
            return new PendingResumeOutcome(true, PowerMode.HalfPD);
        }
        // When full power may start directly, the direct sequence runs; otherwise the passthrough
        // commands are written and the ramp runner decides the mode.
        if (DesktopChargingPolicy.CanStartFullPower(plan.Laptop, plan.Firmware, plan.HalfPowerOnly))
            return await WriteDirectFullAsync(plan.PassthroughResume, write, onDirectFullWritten)
                ? new PendingResumeOutcome(true, PowerMode.FullPD) : Refused;
        if (!await WritePassthrough(plan.PassthroughResume, write)) return Refused;
        var ramped = await ramp();
        // Whatever mode the ramp runner returns is reported as confirmed.
        return new PendingResumeOutcome(true, ramped);
    }

    internal static async Task<bool> WriteDirectFullAsync(
        IReadOnlyList<string> passthroughResume,
        PendingStepWriter write,
        Action? onDirectFullWritten)
    {
        if (!await write("AT+HALF0")) return false;
        if (!await WritePassthrough(passthroughResume, write)) return false;
        if (!await write("AT+PDMO2")) return false;
        // The callback fires only after all writes have succeeded.
        onDirectFullWritten?.Invoke();
        return true;
    }

    private static async Task<bool> WritePassthrough(IReadOnlyList<string> commands, PendingStepWriter write)
    {
        // Stops at the first failed write; an empty list succeeds.
        foreach (var command in commands)
            if (!await write(command)) return false;
        return true;
    }

}
public static class PowerModeExtensions
{
    public static string GetLabel(this PowerMode mode) => mode switch
    {
        PowerMode.Basic => "Basic 5V",
        PowerMode.FullPD => "Full Power",
        PowerMode.HalfPD => "Half Power",
        _ => "Unknown"
    };

    public static List<PowerMode> GetAvailableModes(bool isPdAvailable)
    {
        // Basic is always listed first; the PD modes are added only when PD is available.
        var modes = new List<PowerMode> { PowerMode.Basic };
        if (isPdAvailable)
        {
            modes.Add(PowerMode.FullPD);
            modes.Add(PowerMode.HalfPD);
        }
        return modes;
    }
    /// <summary>
    /// Basic is restricted while buffered discharge is on, and any mode refused by the
    /// half-power-only rules is restricted as well.
    /// </summary>
    public static bool IsRestricted(this PowerMode mode, bool bufferedDischargeEnabled, bool halfPowerOnly = false) =>
        (mode == PowerMode.Basic && bufferedDischargeEnabled) ||
        PowerModeHandoffRules.IsRefusedByHalfPowerOnly(mode, halfPowerOnly);

    public static string GetRestrictionReason(this PowerMode mode, bool halfPowerOnly = false)
    {
        // With half-power-only on, this message takes precedence for every mode except HalfPD.
        if (halfPowerOnly && mode != PowerMode.HalfPD)
        {
            return "Turn off Half Power mode only in Settings to select another power mode.";
        }
        return mode switch
        {
            PowerMode.Basic => "Basic 5V mode is disabled while Buffered Discharge Mode is enabled. Disable Buffered Discharge Mode to use Basic 5V.",
            PowerMode.FullPD => "Full Power mode is disabled because 'Half Power mode only' is enabled in Settings. Disable this setting to use Full Power mode.",
            _ => string.Empty
        };
    }
}
