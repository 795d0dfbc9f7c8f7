using System;
using System.Linq;
using System.Threading.Tasks;
using ZenbeTro.Helpers;
using ZenbeTro.Engines;
using ZenbeTro.Engines.Passthrough;

namespace ZenbeTro
{
    public partial class ControlEngine
    {
        /// <summary>
        /// Applies the stored power mode setting to the hardware
        /// Should be called after connection and hardware version check
        /// </summary>
        public async Task ApplyStoredPowerMode()
        {
            // Deferral is checked before the link, so a deferred change is skipped quietly even
            // when disconnected.
            if (IsPowerModeChangeDeferred)
            {
                LoggingHelper.Log(
                    "Stored power mode kept; hardware unchanged until charging resumes",
                    nameof(ApplyStoredPowerMode));
                return;
            }
            // Assumes ble is not null; after Dispose, ble is null and this line would throw.
            if (!ble.IsConnected)
            {
                LoggingHelper.Log("Cannot apply power mode - BLE not connected", nameof(ApplyStoredPowerMode));
                return;
            }

            var storedMode = (PowerMode)vars.settings.PowerDeliveryMode;
            var effectiveMode = DetermineEffectiveMode(storedMode);

            LoggingHelper.Log($"ApplyStoredPowerMode: Applying power mode: target={storedMode.GetLabel()}, effective={effectiveMode.GetLabel()}, PD available={isPdSupplyAvailable}", nameof(ApplyStoredPowerMode));

            // Don't reapply if already set to the same mode
            if (lastAppliedPowerMode == effectiveMode)
            {
                LoggingHelper.Log($"Power mode {effectiveMode.GetLabel()} already applied", nameof(ApplyStoredPowerMode));
                return;
            }
            var liveLink = LivePowerModeLink();
            // Only the device whose address is stored in settings may receive the stored mode; a
            // different connected adapter is never reconfigured.
            if (!liveLink.Connected ||
                liveLink.Address != vars.settings.DeviceAddress)
            {
                LoggingHelper.Log(
                    "Cannot apply power mode - the live device is not the stored device",
                    nameof(ApplyStoredPowerMode));
                return;
            }
            // The ownership token is captured before the send so a manual or newer automatic owner
            // that takes over mid-send makes the result unrecordable.
            long ownership = CaptureAutomaticOwnership();
            var target = new PowerModeTarget(
                liveLink.Address,
                liveLink.Link);
            // Cache only a confirmed apply; a cancelled or failed send must not mark
            // the mode as applied or a later resume skips the restore it needs.
            var applied = await SendPowerModeCommands(effectiveMode, ownership, target);
            if (!PowerModeHandoffRules.MayRecordAutomaticApplied(
                    applied,
                    target,
                    LivePowerModeLink(),
                    AutomaticMayWrite(ownership)))
            {
                LoggingHelper.Log(
                    $"Power mode {effectiveMode.GetLabel()} restore not confirmed; applied state unchanged",
                    nameof(ApplyStoredPowerMode));
                return;
            }
            lastAppliedPowerMode = effectiveMode;
        }

        /// <summary>
        /// Changes the power mode from the UI. Saves the preference and applies it
        /// directly if PD is available, otherwise defers it to the next charging
        /// transition.
        /// </summary>
        /// <param name="mode">The new power mode</param>
        /// <returns>True if applied immediately, false if deferred</returns>
        public async Task<bool> SetPowerMode(PowerMode mode, PowerModeTarget? expected = null)
        {
            // Assumes ble is not null; after Dispose, ble is null and this line would throw.
            if (!ble.IsConnected)
            {
                LoggingHelper.Log("Cannot set power mode - BLE not connected", nameof(SetPowerMode));
                return false;
            }
            var liveLink = LivePowerModeLink();
            // Without an expected target from the caller, the live link is both target and check,
            // so MayWrite then compares the link with itself.
            var target = expected ?? new PowerModeTarget(
                liveLink.Address,
                liveLink.Link);
            if (!PowerModeHandoffRules.MayWrite(target, liveLink))
            {
                LoggingHelper.Log(
                    "Power mode change refused: the bound device or BLE link changed before it was sent",
                    nameof(SetPowerMode));
                return false;
            }

            // Restriction depends on the buffered-discharge setting, so the same mode may be
            // allowed under one setting and refused under another.
            if (mode.IsRestricted(vars.settings.BufferedDischargeWhilePaused))
            {
                LoggingHelper.Log($"Power mode {mode.GetLabel()} is restricted: {mode.GetRestrictionReason()}", nameof(SetPowerMode));
                return false;
            }

            // Validate mode is available (PD requires hardware probe to select)
            bool canSelectPD = CanSelectPDMode();
            var availableModes = PowerModeExtensions.GetAvailableModes(canSelectPD);
            if (!availableModes.Contains(mode))
            {
                LoggingHelper.Log($"Power mode {mode.GetLabel()} is not available (PD selectable: {canSelectPD})", nameof(SetPowerMode));
                return false;
            }
            var settings = vars.settings;
            // The saved mode belongs to the device in settings; writing it while the settings
            // belong to another device would mix the two devices' profiles.
            if (settings == null || settings.DeviceAddress != target.Address)
            {
                LoggingHelper.Log(
                    "Power mode change refused: the loaded settings belong to another device",
                    nameof(SetPowerMode));
                return false;
            }
            // Half-power and the four-mode selector are unreachable here: the
            // caller publishes the bound device's effective half-power state.
            if (PerDeviceHalfPower.IsEnabled(settings))
            {
                return false;
            }

            LoggingHelper.Log($"Setting power mode to {mode.GetLabel()}", nameof(SetPowerMode));

            // Save to settings
            settings.PowerDeliveryMode = (int)mode;
            // The preference is saved before any hardware check, so it is kept even when the send
            // below is deferred or fails.
            settingsManager.SaveSettingsIfStored(settings);
            vars.AnnounceSettingsUpdated(
                nameof(DeviceSettingsStructure.PowerDeliveryMode));

            // Defer while the hardware is not in its resting state. The preference
            // is saved above; the next charging transition applies it.
            if (IsPowerModeChangeDeferred)
            {
                pendingPowerMode.Set(target.Address, mode);
                LoggingHelper.Log(
                    $"Power mode {mode.GetLabel()} saved; hardware unchanged until charging resumes",
                    nameof(SetPowerMode));
                return false;
            }

            // Clearing before the send means a failed send is re-armed only when
            // MayRearmDeferredUserRequest allows it below.
            pendingPowerMode.ClearFor(target.Address);
            var applied = await SendPowerModeCommands(
                mode, target: target);
            // Advance the applied marker only on confirmed hardware. A lost link,
            // retarget, simulation, rejected command or dead peripheral state must
            // leave the saved pending target eligible for its next reconnect.
            if (!PowerModeHandoffRules.MayRecordApplied(
                    applied,
                    target,
                    LivePowerModeLink()))
            {
                // True only if the settings still hold this device and this mode; a newer user
                // choice made during the send is not overwritten by re-arming.
                var storedTarget = settings.DeviceAddress == target.Address &&
                    settings.PowerDeliveryMode == (int)mode;
                if (PowerModeHandoffRules.MayRearmDeferredUserRequest(
                        target,
                        LivePowerModeLink(),
                        applied,
                        IsPowerModeChangeDeferred,
                        storedTarget))
                {
                    pendingPowerMode.Set(target.Address, mode);
                    LoggingHelper.Log(
                        $"Power mode {mode.GetLabel()} deferred mid-flight; saved for the next resume",
                        nameof(SetPowerMode));
                }
                LoggingHelper.Log(
                    $"Power mode {mode.GetLabel()} not confirmed on the bound device link; saved preference kept",
                    nameof(SetPowerMode));
                return false;
            }
            // Recorded only after a confirmed send on the same link, so ApplyStoredPowerMode will
            // skip resending this mode.
            lastAppliedPowerMode = mode;
            return true;
        }

        /// <summary>
        /// Applies or reverses half-power mode for the supplied device's persisted
        /// preference.
        /// </summary>
        internal async Task OnHalfPowerModeOnlyChanged(
            bool enabled,
            PowerModeTarget target)
        {
            var settings = vars.settings;
            var connection = ble;
            // Any mismatch of device, link or engine state returns without touching settings or
            // hardware.
            if (ControlEngineDisposed || settings == null || connection == null ||
                settingsManager == null || settings.DeviceAddress != target.Address ||
                !PowerModeHandoffRules.MayWrite(target, LivePowerModeLink()))
                return;

            // A snapshot of all three fields is taken so they can be restored together if the
            // preference fails to save.
            var previous = (settings.HalfPowerModeOnly,
                settings.PowerDeliveryMode,
                settings.PowerModeBeforeHalfPower);
            var change = PerDeviceHalfPower.Apply(
                settings,
                enabled,
                IsPowerModeChangeDeferred,
                halfPowerModeActive || lastAppliedPowerMode == PowerMode.HalfPD,
                connection.IsLaptopService);
            if (!change.Changed) return;

            var outcome = settingsManager.SaveHalfPowerPreference(
                target.Address,
                enabled);
            // Commands are sent only when the save reached the store.
            if (outcome == Settings.LocalProfileWriteOutcome.Changed)
            {
                vars.AnnounceSettingsUpdated(
                    nameof(DeviceSettingsStructure.PowerDeliveryMode));
                long ownership = CaptureAutomaticOwnership();
                foreach (var command in change.Commands)
                {
                    var result = await SendBoundPowerModeAsync(
                        connection,
                        command,
                        defaultCancellationTokenSource.Token,
                        target,
                        ownership,
                        () => vars.settings == settings);
                    // One failed or stale step stops the rest, leaving halfPowerModeActive as it
                    // was after the last confirmed command.
                    if (result != Engines.ManualSwitch.ManualWriteResult.Written ||
                        vars.settings != settings ||
                        !MayWriteBoundStep(target, ownership))
                    {
                        return;
                    }

                    if (command == "AT+HALF1") halfPowerModeActive = true;
                    else if (command == "AT+HALF0") halfPowerModeActive = false;
                }

                // The applied cache is updated only when at least one command went out and
                // ownership still holds; with no commands the cache is left as it was.
                if (change.Commands.Count > 0 &&
                    vars.settings == settings &&
                    MayWriteBoundStep(target, ownership))
                {
                    lastAppliedPowerMode = DetermineEffectiveMode(
                        (PowerMode)change.PowerDeliveryMode);
                }
            }
            else
            {
                // The preference was not stored: restore the in-memory profile
                (settings.HalfPowerModeOnly,
                    settings.PowerDeliveryMode,
                    settings.PowerModeBeforeHalfPower) = previous;
            }
        }

        /// <summary>
        /// Determines the effective power mode to apply given the stored mode and hardware availability.
        /// Falls back to full PD when it is selectable, otherwise to Basic.
        /// </summary>
        private PowerMode DetermineEffectiveMode(PowerMode storedMode)
        {
            // The two overrides below apply only to the laptop-service link; other links use the
            // stored mode as given.
            if (ble?.IsLaptopService == true)
            {
                if (PerDeviceHalfPower.IsEnabled(vars.settings))
                {
                    // The stored profile can be briefly stale while settings and
                    // split engines repair each other. Half-power is the permanent
                    // direct-to-port contract: never resolve it upward to PD.
                    storedMode = PowerMode.HalfPD;
                }
                // The delay path treats a stored buffered preference as FullPD and
                // only publishes a switched mode after the attempt succeeds. Apply
                // that transient owner's mode even before the first success.
                else if (storedMode == PowerMode.Basic &&
                    vars.settings.BufferedDischargeWhilePaused)
                {
                    storedMode = PowerMode.FullPD;
                }
            }
            // On the laptop service, PD may be attempted for the stored mode even before a PD
            // supply is confirmed, depending on LaptopMayAttemptPd.
            bool pdSupplyAvailable = CanSelectPDMode() ||
                PowerModeResumeRules.LaptopMayAttemptPd(
                    ble?.IsLaptopService == true,
                    storedMode);
            if (!pdSupplyAvailable)
                return PowerMode.Basic;

            // Example: stored HalfPD, restricted under the current buffered setting, while FullPD
            // is selectable, resolves to FullPD; when FullPD is also unavailable it resolves to
            // Basic.
            var selectableModes = PowerModeExtensions.GetAvailableModes(pdSupplyAvailable)
                .Where(m => !m.IsRestricted(vars.settings.BufferedDischargeWhilePaused))
                .ToList();

            if (selectableModes.Contains(storedMode))
                return storedMode;

            // Prefer full PD when reachable, otherwise Basic. The saved
            // preference is never touched by this fallback.
            if (!selectableModes.Contains(PowerMode.FullPD))
                return PowerMode.Basic;
            return PowerMode.FullPD;
        }

        /// <summary>
        /// Returns true only when every command it sends is confirmed; any refused or failed step
        /// returns false before later steps run.
        /// </summary>
        private async Task<bool> SendPowerModeCommands(
            PowerMode mode,
            long? owner = null,
            PowerModeTarget? target = null)
        {
            LoggingHelper.Log($"Sending commands for power mode: {mode.GetLabel()}", nameof(SendPowerModeCommands));
            if (target is { } expectedTarget &&
                !MayWriteBoundStep(expectedTarget, owner))
            {
                LoggingHelper.Log(
                    $"Power mode {mode.GetLabel()} refused: the bound device or BLE link is no longer live",
                    nameof(SendPowerModeCommands));
                return false;
            }
            // Without a confirmed battery percent the charge decision is unknown, so nothing is
            // sent rather than guessing.
            var chargeState = ChargeWanted();
            if (!chargeState.HasValue)
            {
                LoggingHelper.Log(
                    $"Power mode {mode.GetLabel()} held: no confirmed battery percent yet",
                    nameof(SendPowerModeCommands));
                return false;
            }
            // At target, PD modes send the stop sequence instead of their own mode; Basic goes on
            // below to its normal PDMO1 path.
            if (chargeState.Value == PowerState.Discharging)
            {
                if (mode == PowerMode.FullPD || mode == PowerMode.HalfPD)
                {
                    LoggingHelper.Log($"Target charge level reached (SoC={batteryEngine.chargeLevel}%, target={vars.targetChargeLevel}%) - sending stop charging commands", nameof(SendPowerModeCommands));
                    // Send PDMO1 first, then PIO20 (stop charging)
                    if (!await SendPowerModeStepAsync(
                            ble,
                            "AT+PDMO1",
                            defaultCancellationTokenSource.Token,
                            owner,
                            target))
                    {
                        return false;
                    }
                    if (!await SendPowerModeStepAsync(
                            ble,
                            "AT+PIO20",
                            defaultCancellationTokenSource.Token,
                            owner,
                            target))
                    {
                        return false;
                    }
                    if (halfPowerModeActive)
                    {
                        if (!await SendPowerModeStepAsync(
                                ble,
                                "AT+HALF0",
                                defaultCancellationTokenSource.Token,
                                owner,
                                target))
                        {
                            return false;
                        }
                        halfPowerModeActive = false;
                    }
                    // Reset cooldown timestamp to prevent immediate restart
                    lastPowerModeCommandTime = DateTime.Now;
                    return true;
                }
            }

            // The grace period starts before switching so readings taken during the change are not
            // treated as faults.
            StartPDSwitchGracePeriod(20);
            switch (mode)
            {
                case PowerMode.Basic:
                {
                    // First send PDMO1, then start checker for Basic mode
                    if (!await SendPowerModeStepAsync(
                            ble,
                            "AT+PDMO1",
                            defaultCancellationTokenSource.Token,
                            owner,
                            target))
                    {
                        return false;
                    }
                    if (halfPowerModeActive)
                    {
                        // Basic selects Standard output; leaving this flag true lets
                        // a locally saved fractional setpoint masquerade as Basic.
                        if (!await SendPowerModeStepAsync(
                                ble,
                                "AT+HALF0",
                                defaultCancellationTokenSource.Token,
                                owner,
                                target))
                        {
                            return false;
                        }
                        halfPowerModeActive = false;
                    }

                    // Start PDMO1 checker
                    StartPowerChecker(ref pdmo1CheckerCts,
                        predicate: () => lastWatts < ThresholdPDMO1,
                        timeoutSeconds: DefaultCheckerTimeoutSeconds,
                        origin: nameof(SendPowerModeCommands),
                        owner,
                        target);
                    break;
                }

                case PowerMode.HalfPD:
                case PowerMode.FullPD:
                {
                    // HalfPD and FullPD share the PDMO2 path; HalfPD additionally
                    // enables firmware half-power mode.
                    if (!await SendPdmo2WithRateLimit(
                            defaultCancellationTokenSource.Token,
                            owner: owner,
                            target: target))
                    {
                        return false;
                    }

                    // Half Power - enable firmware half-power mode once
                    if (mode == PowerMode.HalfPD)
                    {
                        // HALF1 is sent only on a transition, so repeated applies of HalfPD do not
                        // resend it.
                        if (!halfPowerModeActive)
                        {
                            if (!await SendPowerModeStepAsync(
                                    ble,
                                    "AT+HALF1",
                                    defaultCancellationTokenSource.Token,
                                    owner,
                                    target))
                            {
                                return false;
                            }
                            halfPowerModeActive = true;
                        }
                    }
                    else if (halfPowerModeActive)
                    {
                        // FullPD selects Full output; disable the persisted fractional
                        // setpoint or the next cold boot would report Half Power again.
                        if (!await SendPowerModeStepAsync(
                                ble,
                                "AT+HALF0",
                                defaultCancellationTokenSource.Token,
                                owner,
                                target))
                        {
                            return false;
                        }
                        halfPowerModeActive = false;
                    }
                    
                    // Start PD full power checker
                    StartPdPowerChecker(() => lastWatts > ThresholdPDMO2,
                        nameof(SendPowerModeCommands),
                        owner,
                        target);
                    break;
                }
            }
            
            // Record when power mode command was sent to prevent cooldown spam
            lastPowerModeCommandTime = DateTime.Now;
            return true;
        }
    }
}
