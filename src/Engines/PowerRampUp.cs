using System;
using System.Threading;
using System.Threading.Tasks;
using ZenbeTro.Helpers;
using System.Collections.Generic;
using System.Linq;

namespace ZenbeTro.Engines;

/// <summary>
/// Link is the link generation; a target only stays valid while the live address and generation
/// match it.
/// </summary>
public readonly record struct PowerModeTarget(ulong Address, long Link);

internal readonly record struct PowerModeLinkState(ulong Address, long Link, bool Connected);

/// <summary>
/// Pure admission rules for the PowerMode handoff.
/// </summary>
internal static class PowerModeHandoffRules
{
    /// <summary>
    /// Whether a write may go to the controller it believes it reconfigured: the address must be set and still
    /// current, and the link generation and connection state must still allow transmitting.
    /// </summary>
    internal static bool MayWrite(PowerModeTarget target, PowerModeLinkState live) =>target.Address != 0UL &&target.Address == live.Address &&DeviceConnectionPolicy.MayTransmit(target.Link, live.Link, live.Connected);

    /// <summary>
    /// Whether a write may be recorded as the mode being applied: every send must have succeeded, and only while
    /// the link is still that link.
    /// </summary>
    internal static bool MayRecordApplied(bool allWritten, PowerModeTarget target, PowerModeLinkState live) => allWritten && MayWrite(target, live);

    /// <summary>
    /// Whether a user's step may be written; nothing is written while a change is deferred.
    /// </summary>
    internal static bool MayWriteUserStep(PowerModeTarget target, PowerModeLinkState live, bool deferredNow) => !deferredNow && MayWrite(target, live);

    /// <summary>
    /// Whether an unconfirmed, deferred user request that is still the saved intent may be re-armed for the same controller.
    /// </summary>
    internal static bool MayRearmDeferredUserRequest(PowerModeTarget target, PowerModeLinkState live, bool confirmed, bool deferredNow, bool stillSavedIntent)
        => !confirmed && deferredNow && stillSavedIntent && target.Address != 0UL && target.Address == live.Address;

    /// <summary>
    /// Automatic pause/resume callbacks must fail closed if Auto/Ramp/Manual ownership moved during the callback.
    /// </summary>
    internal static bool MayWriteAutomatic(PowerModeTarget target, PowerModeLinkState live, bool ownershipCurrent, bool deliberatelyPaused) => ownershipCurrent && !deliberatelyPaused &&MayWrite(target, live);

    /// <summary>
    /// The buffered-hold restore after a limit stop belongs to that deliberate pause, so only ownership and the
    /// captured link decide it.
    /// </summary>
    internal static bool MayRestoreBufferedHold(PowerModeTarget captured, PowerModeLinkState live, bool ownershipCurrent) => ownershipCurrent && MayWrite(captured, live);

    /// <summary>
    /// Recording an automatically applied mode additionally requires that policy ownership is still current.
    /// </summary>
    internal static bool MayRecordAutomaticApplied(bool allWritten, PowerModeTarget target, PowerModeLinkState live,
                                                   bool ownershipCurrent) => ownershipCurrent && MayRecordApplied(allWritten, target, live);

    /// <summary>
    /// A half-PD-only charger refuses any requested mode other than HalfPD.
    /// </summary>
    internal static bool IsRefusedByHalfPowerOnly(PowerMode mode, bool halfPowerOnly) =>halfPowerOnly && mode != PowerMode.HalfPD;

    /// <summary>
    /// A mode change is deferred while charging is intentionally paused or the battery is expected to discharge.
    /// </summary>
    internal static bool IsChangeDeferred(bool chargingIntentionallyPaused, bool expectedDischarging) =>chargingIntentionallyPaused || expectedDischarging;

    /// <summary>
    /// PD mode may be selected with a live PD supply, or with known PD capability when the laptop is identified
    /// or the change is paused or deferred.
    /// </summary>
    internal static bool CanSelectPDMode(bool livePdSupply, bool knownPdCapability, bool laptopIdentity, bool pausedOrDeferred) => livePdSupply ||knownPdCapability && (laptopIdentity || pausedOrDeferred);

    /// <summary>
    /// The mode a resume targets: the stored mode while a deferred change is pending, otherwise the mode last
    /// applied, falling back to the stored mode.
    /// </summary>
    internal static PowerMode ResumeTarget(bool deferredChangePending, PowerMode? lastApplied, PowerMode effectiveStored) => deferredChangePending ? effectiveStored : lastApplied
                                                                                                                                                                          ?? effectiveStored;
}

internal static class PowerModeResumeRules
{
    internal enum ResumePath
    {
        Basic,
        PdNegotiation,
    }

    /// <summary>
    /// The laptop may attempt PD only when its service is present and the stored mode is FullPD or HalfPD.
    /// </summary>
    internal static bool LaptopMayAttemptPd(bool laptopService, PowerMode storedMode)
        => laptopService && (storedMode == PowerMode.FullPD || storedMode == PowerMode.HalfPD);

    /// <summary>
    /// The mode a pause may restore with no acknowledgement behind it: an applied <c>Basic</c> is dropped when the
    /// laptop may attempt PD with the stored mode.
    /// </summary>
    internal static PowerMode? ResumeAppliedMode(PowerMode? applied, PowerMode effectiveStored, bool laptopService)
        => applied.GetValueOrDefault() == PowerMode.Basic && LaptopMayAttemptPd(laptopService, effectiveStored) ? null : applied;

    /// <summary>A non-Basic target negotiates PD when the supply is live or the laptop is known capable; otherwise it is told to Basic.</summary>
    internal static ResumePath PathFor(PowerMode target, bool livePdSupply, bool knownCapableLaptop)
        => target != PowerMode.Basic && (livePdSupply || knownCapableLaptop)
            ? ResumePath.PdNegotiation
            : ResumePath.Basic;

    /// <summary>
    /// A pending setting belongs to the live device only when one is connected and it is the same device.
    /// </summary>
    internal static bool PendingBelongsTo(ulong settingsDevice, ulong liveDevice)
        => liveDevice != 0UL && settingsDevice == liveDevice;

    /// <summary>
    /// A resume may be recorded as applied only once a send was confirmed, ownership is current, charging is not
    /// deliberately paused and the bound link is still live.
    /// </summary>
    internal static bool MayRecordResumeApplied(PowerMode? confirmedSent, PowerModeTarget bound, PowerModeLinkState live, bool ownershipCurrent, bool deliberatelyPaused)
        => confirmedSent.HasValue && ownershipCurrent && !deliberatelyPaused &&
            PowerModeHandoffRules.MayRecordApplied(true, bound, live);

    /// <summary>
    /// Whether the ramp stays at half power: the pending target, or else the last applied mode, is HalfPD.
    /// </summary>
    internal static bool RampStaysHalf(PowerMode? pendingTarget, PowerMode? lastApplied)
        => (pendingTarget ?? lastApplied).GetValueOrDefault() == PowerMode.HalfPD;

    /// <summary>
    /// Whether the pending request is honored: the mode confirmed as sent and the saved setting both match it.
    /// </summary>
    internal static bool PendingHonored(PowerMode? confirmedSent, PowerMode requested, int savedPowerDeliveryMode)
        => confirmedSent is { } sent && sent == requested &&
            savedPowerDeliveryMode == (int)requested;

    /// <summary>
    /// A laptop sample is fresh when it comes from the same address and link generation, arrived after the start,
    /// not in the future, and less than five seconds ago.
    /// </summary>
    internal static bool HasFreshLaptopSample(BlePowerReadings.Sample sample, PowerModeTarget link, DateTime startedUtc, DateTime nowUtc)
        => sample is not null &&
            sample.Address == link.Address &&
            sample.Generation == link.Link &&
            sample.ArrivedUtc > startedUtc &&
            sample.ArrivedUtc <= nowUtc &&
            nowUtc - sample.ArrivedUtc < TimeSpan.FromSeconds(5);

    /// <summary>
    /// A fresh sample shows PD power when it is above 6V and at least 5W.
    /// </summary>
    internal static bool HasLaptopPd(BlePowerReadings.Sample sample, PowerModeTarget link, DateTime startedUtc, DateTime nowUtc)
        => sample is not null && sample.Volts > 6 && sample.Watts >= 5 &&
            HasFreshLaptopSample(sample, link, startedUtc, nowUtc);

    /// <summary>
    /// Cuts the laptop's power, waits for the cut, then restores it in the requested mode. Every step stops as soon
    /// as recovery is no longer allowed or a write fails.
    /// </summary>
    internal static async Task RetryLaptopPdAsync(PowerMode mode, Func<bool> mayRecover, Func<string, Task<bool>> write, Func<Task> waitForPowerCut)
    {
        // Recovery permission is checked again before every command, so a step stops as soon as
        // ownership or the link changes, even between two writes.
        async Task<bool> SendAsync(string command) => mayRecover() && await write(command);

        if (!await SendAsync("AT+PIO20"))
            return;

        // The power cut must be observed before the mode is restored; sending PIO21 straight after
        // PIO20 could restore power before the cut took effect.
        await waitForPowerCut();

        // HALF0 is sent for every mode except HalfPD, and for HalfPD HALF1 is only sent once the
        // mode command succeeded, so half power is set after PD is chosen.
        if (mode != PowerMode.HalfPD && !await SendAsync("AT+HALF0"))
            return;

        if (!await SendAsync("AT+PIO21"))
            return;

        if (!await SendAsync(mode == PowerMode.Basic ? "AT+PDMO1" : "AT+PDMO2"))
            return;

        if (mode == PowerMode.HalfPD)
            await SendAsync("AT+HALF1");
    }

    /// <summary>
    /// Confirms laptop PD once two consecutive fresh samples show PD power.
    /// </summary>
    internal sealed class LaptopPdConfirmation
    {
        private readonly PowerModeTarget boundLink;
        private DateTime lastSampleUtc;
        private int consecutivePdSamples;

        public LaptopPdConfirmation(PowerModeTarget link, DateTime startedUtc)
        {
            boundLink = link;
            lastSampleUtc = startedUtc;
        }

        internal bool SawPdPower { get; private set; }

        internal bool Observe(BlePowerReadings.Sample sample, DateTime nowUtc)
        {
            // Freshness is measured against the last accepted sample, not the start, so the same
            // sample can never be counted twice toward the pair.
            if (sample is null || !HasFreshLaptopSample(sample, boundLink, lastSampleUtc, nowUtc))
                return false;

            lastSampleUtc = sample.ArrivedUtc;
            bool isPdPower = sample.Volts > 6 && sample.Watts >= 5;
            SawPdPower |= isPdPower;
            // A non-PD fresh sample resets the run, so confirmation needs two PD samples in a row;
            // SawPdPower still records that PD power was seen at any point.
            consecutivePdSamples = isPdPower ? consecutivePdSamples + 1 : 0;
            return consecutivePdSamples >= 2;
        }
    }
}

public class PowerRampUp : IDisposable
{
    private const int MaxHalf1Attempts = 3;
    private const string HalfPowerMode = "Half Power";

    private readonly BluetoothEngine _bleEngine;
    private readonly CancellationTokenSource _cancellationTokenSource;
    private readonly Func<double> _getWatts;
    private readonly VariablesSingleton _vars;
    private bool _disposed;
    private bool _rampUpCompleted;
    private PowerRampWatcher _powerWatcher;

    public delegate void RampUpCompletedHandler(bool success);
    public delegate void TemporaryModeChangedHandler(string temporaryMode);

    public event RampUpCompletedHandler OnRampUpCompleted;
    public event TemporaryModeChangedHandler OnTemporaryModeChanged;

    public bool IsRampUpInProgress { get; private set; }

    public bool IsCompleted => _rampUpCompleted;

    public PowerRampUp(BluetoothEngine bleEngine, Func<double> getWatts)
    {
        _bleEngine = bleEngine ?? throw new ArgumentNullException(nameof(bleEngine));
        _cancellationTokenSource = new CancellationTokenSource();
        _getWatts = getWatts ?? throw new ArgumentNullException(nameof(getWatts));
        _vars = VariablesSingleton.Instance;
    }

    public async Task<bool> StartRampUpAsync(int delaySeconds, double earlyExitWatts, CancellationToken externalToken)
    {
        if (_disposed)
        {
            LoggingHelper.Log("PowerRampUp already disposed", "StartRampUpAsync");
            return false;
        }

        if (IsRampUpInProgress)
        {
            LoggingHelper.Log("Power ramp-up already in progress", "StartRampUpAsync");
            return false;
        }

        // The linked source lets either Cancel() or the caller's token stop the ramp; it is
        // disposed when this method returns.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_cancellationTokenSource.Token, externalToken);
        CancellationToken token = linkedCts.Token;
        // Set only after the disposed and in-progress checks, and always cleared in finally, so a
        // failed or cancelled run never blocks the next one.
        IsRampUpInProgress = true;

        try
        {
            double preRampPower = _getWatts();
            _vars.StartPowerRampUpTracking(preRampPower);

            // The threshold is 60% of the pre-ramp reading but never below 10W; e.g. 30W gives
            // 18W, 12W gives 10W.
            double dynamicThreshold = Math.Max(10.0, preRampPower * 0.6);
            LoggingHelper.Log($"Dynamic full power threshold: {dynamicThreshold:F1}W (based on current {preRampPower:F1}W)", "PowerRampUp");

            // Each command is preceded by a connection check so a dropped link ends the ramp as a
            // failure instead of sending into nothing.
            if (!IsStillConnected("AT+PDMO2"))
                return FinishRampUp(false, _getWatts());

            LoggingHelper.Log("Phase 0: Sending AT+PDMO2 to enable power delivery mode", "PowerRampUp");
            await _bleEngine.SendString("AT+PDMO2", token);
            _vars.UpdatePowerRampUpPhase("PDMO2", _getWatts(), null);
            await Task.Delay(1000, token);

            double stabilizedPower = await WaitForPowerStabilization(token);
            // The higher of the pre-PDMO2 reading and the settled reading decides, so a dip while
            // PD renegotiates after PDMO2 does not by itself force the HALF1 sequence.
            double decisionPower = Math.Max(preRampPower, stabilizedPower);
            LoggingHelper.Log($"Power check: pre-PDMO2={preRampPower:F1}W, stabilized={stabilizedPower:F1}W, using={decisionPower:F1}W for decision", "PowerRampUp");

            if (decisionPower >= dynamicThreshold)
            {
                LoggingHelper.Log($"Power already at optimal level ({decisionPower:F1}W ≥ {dynamicThreshold:F1}W) - no ramp-up needed", "PowerRampUp");
                LoggingHelper.Log("Skipping entire ramp-up sequence - device already at full power delivery", "PowerRampUp");
                _rampUpCompleted = true;
                double optimalWatts = _getWatts();
                LoggingHelper.Log("Power ramp-up completed successfully (no commands sent - already at optimal power)", "PowerRampUp");
                return FinishRampUp(true, optimalWatts);
            }

            LoggingHelper.Log($"Power level ({decisionPower:F1}W) < {dynamicThreshold:F1}W - proceeding with HALF1 ramp-up sequence", "PowerRampUp");

            if (!IsStillConnected("AT+HALF1"))
                return FinishRampUp(false, _getWatts());

            LoggingHelper.Log("Phase 1: Sending AT+HALF1", "PowerRampUp");
            _vars.UpdatePowerRampUpPhase("HALF1", _getWatts(), HalfPowerMode);
            await _bleEngine.SendString("AT+HALF1", token);
            // Listeners learn of half power only after HALF1 is sent; every failure or cancel path
            // below clears it with null.
            OnTemporaryModeChanged?.Invoke(HalfPowerMode);

            // Success at HALF1 needs only 5W, independent of the dynamic threshold.
            if (!await WaitForHalf1Success(5.0, token))
            {
                LoggingHelper.Log("HALF1 failed to achieve target power after retries", "PowerRampUp");
                OnTemporaryModeChanged?.Invoke(null);
                return FinishRampUp(false, _getWatts());
            }

            LoggingHelper.Log($"HALF1 successful, now waiting before HALF0 (delay: {delaySeconds}s, early exit: {earlyExitWatts}W)", "PowerRampUp");

            // A zero or negative early-exit value disables polling and waits the full delay.
            if (earlyExitWatts > 0)
            {
                LoggingHelper.Log($"Early‑exit enabled: waiting for watts >= {earlyExitWatts}W or {delaySeconds}s timeout", "PowerRampUp");
                DateTime earlyExitStart = DateTime.Now;
                while ((DateTime.Now - earlyExitStart).TotalSeconds < delaySeconds && !token.IsCancellationRequested)
                {
                    double currentWatts = _getWatts();
                    if (currentWatts >= earlyExitWatts)
                    {
                        LoggingHelper.Log($"Early‑exit condition met: {currentWatts:F1}W >= {earlyExitWatts}W – proceeding to HALF0", "PowerRampUp");
                        break;
                    }

                    await Task.Delay(200, token);
                }
            }
            else
            {
                LoggingHelper.Log($"Waiting {delaySeconds} seconds before HALF0", "PowerRampUp");
                await Task.Delay(delaySeconds * 1000, token);
            }

            // The polling loop ends quietly on cancellation instead of throwing, so this check is
            // what turns that into a failed ramp.
            if (token.IsCancellationRequested)
            {
                LoggingHelper.Log("Power ramp-up cancelled during delay before HALF0", "PowerRampUp");
                OnTemporaryModeChanged?.Invoke(null);
                return FinishRampUp(false, _getWatts());
            }

            if (!IsStillConnected("AT+HALF0"))
            {
                OnTemporaryModeChanged?.Invoke(null);
                return FinishRampUp(false, _getWatts());
            }

            LoggingHelper.Log("Phase 2: Sending AT+HALF0 for full power", "PowerRampUp");
            _vars.UpdatePowerRampUpPhase("HALF0", _getWatts(), null);
            await _bleEngine.SendString("AT+HALF0", token);
            OnTemporaryModeChanged?.Invoke(null);

            _rampUpCompleted = true;
            double finalWatts = _getWatts();
            LoggingHelper.Log("Power ramp-up sequence completed successfully", "PowerRampUp");
            return FinishRampUp(true, finalWatts);
        }
        catch (OperationCanceledException)
        {
            LoggingHelper.Log("Power ramp-up cancelled", "PowerRampUp");
            OnTemporaryModeChanged?.Invoke(null);
            return FinishRampUp(false, _getWatts());
        }
        catch (Exception ex)
        {
            LoggingHelper.Log("Error during power ramp-up: " + ex.Message, "PowerRampUp");
            OnTemporaryModeChanged?.Invoke(null);
            return FinishRampUp(false, _getWatts());
        }
        finally
        {
            IsRampUpInProgress = false;
        }
    }

    private bool IsStillConnected(string command)
    {
        if (_bleEngine.IsConnected)
            return true;

        LoggingHelper.Log($"BLE disconnected before sending {command}", "StartRampUpAsync");
        return false;
    }

    /// <summary>
    /// Every exit path goes through here, so tracking is always closed and the completion event
    /// raised exactly once per started ramp.
    /// </summary>
    private bool FinishRampUp(bool success, double finalWatts)
    {
        _vars.CompletePowerRampUpTracking(success, finalWatts);
        OnRampUpCompleted?.Invoke(success);
        return success;
    }

    private async Task<double> WaitForPowerStabilization(CancellationToken token)
    {
        var samples = new List<double>();
        DateTime startTime = DateTime.Now;
        LoggingHelper.Log("Waiting for power delivery stabilization after PDMO2...", "WaitForPowerStabilization");

        while ((DateTime.Now - startTime).TotalSeconds < 5 && !token.IsCancellationRequested)
        {
            if (_bleEngine.IsConnected)
            {
                await _bleEngine.SendString("AT+STAT?", token);
                await Task.Delay(200, token);
            }

            samples.Add(_getWatts());
            if (samples.Count > 3)
                samples.RemoveAt(0);

            // Stable means the last three readings lie within 1W of each other; the window never
            // holds more than three, so an early spike drops out as new readings arrive.
            if (samples.Count >= 3 && samples.Max() - samples.Min() <= 1.0)
            {
                double average = samples.Average();
                LoggingHelper.Log($"Power stabilized at {average:F1}W after {(DateTime.Now - startTime).TotalSeconds:F1}s", "WaitForPowerStabilization");
                return average;
            }

            await Task.Delay(500, token);
        }

        // On timeout the newest reading is used, not an average; if the token was already
        // cancelled and nothing was sampled, a fresh reading is taken instead.
        double lastReading = samples.Count > 0 ? samples.Last() : _getWatts();
        LoggingHelper.Log($"Power stabilization timeout - using last reading: {lastReading:F1}W", "WaitForPowerStabilization");
        return lastReading;
    }

    private async Task<bool> WaitForHalf1Success(double targetWatts, CancellationToken token)
    {
        for (int attempt = 1; attempt <= MaxHalf1Attempts; attempt++)
        {
            LoggingHelper.Log($"HALF1 attempt {attempt}/{MaxHalf1Attempts}: Monitoring for power >= {targetWatts}W", "WaitForHalf1Success");
            DateTime monitorStart = DateTime.Now;
            double highestPower = 0;

            // Each attempt watches for up to 10 seconds; with a link each pass spends about 1.5
            // seconds (STAT query, 0.5s, then 1s), so roughly six or seven readings per attempt.
            while ((DateTime.Now - monitorStart).TotalSeconds < 10 && !token.IsCancellationRequested)
            {
                if (_bleEngine.IsConnected)
                {
                    await _bleEngine.SendString("AT+STAT?", token);
                    await Task.Delay(500, token);
                }

                double watts = _getWatts();
                if (watts > highestPower)
                    highestPower = watts;

                _vars.UpdatePowerRampUpPhase("HALF1", watts, HalfPowerMode);

                if (watts >= targetWatts)
                {
                    LoggingHelper.Log($"HALF1 success: {watts:F1}W >= {targetWatts}W (attempt {attempt})", "WaitForHalf1Success");
                    return true;
                }

                await Task.Delay(1000, token);
            }

            LoggingHelper.Log($"HALF1 attempt {attempt} failed: Peak power {highestPower:F1}W, target {targetWatts}W", "WaitForHalf1Success");

            // After the last attempt there is no wait or resend; the loop ends and the method
            // reports failure.
            if (attempt >= MaxHalf1Attempts)
                continue;

            LoggingHelper.Log($"Waiting 5s before full sequence retry {attempt + 1}", "WaitForHalf1Success");
            await Task.Delay(5000, token);

            if (!_bleEngine.IsConnected)
            {
                LoggingHelper.Log("BLE disconnected during sequence retry", "WaitForHalf1Success");
                return false;
            }

            // A retry resends PDMO2 and then HALF1 rather than HALF1 alone, repeating the start of
            // the sequence before monitoring again.
            LoggingHelper.Log($"Retrying entire sequence from PDMO2 (attempt {attempt + 1})", "WaitForHalf1Success");
            LoggingHelper.Log("Re-sending AT+PDMO2 for power delivery mode", "WaitForHalf1Success");
            await _bleEngine.SendString("AT+PDMO2", token);
            _vars.UpdatePowerRampUpPhase("PDMO2", _getWatts(), null);
            await Task.Delay(500, token);

            LoggingHelper.Log("Re-sending AT+HALF1", "WaitForHalf1Success");
            await _bleEngine.SendString("AT+HALF1", token);
            _vars.UpdatePowerRampUpPhase("HALF1", _getWatts(), HalfPowerMode);
        }

        LoggingHelper.Log($"HALF1 failed after {MaxHalf1Attempts} full sequence attempts. Final power: {_getWatts():F1}W, target: {targetWatts}W", "WaitForHalf1Success");
        return false;
    }

    public void Cancel()
    {
        if (_disposed)
            return;

        try
        {
            LoggingHelper.Log("Cancelling power ramp-up sequence");
            _powerWatcher?.Cancel();
            // A CancellationTokenSource that was already disposed throws here; that case is
            // ignored.
            _cancellationTokenSource?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            LoggingHelper.Log("CancellationTokenSource already disposed during cancel - ignoring");
        }
    }

    /// <summary>
    /// The flag is set even when disposing is false, so later starts and cancels are refused.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
            return;

        if (disposing)
        {
            Cancel();
            try
            {
                _powerWatcher?.Dispose();
                _powerWatcher = null;
                _cancellationTokenSource?.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }

            LoggingHelper.Log("PowerRampUp disposed");
        }

        _disposed = true;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
