using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sentry;
using Serilog;
using Serilog.Sinks.Debug;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.ConstrainedExecution;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using ZenbeTro.Services;
using ZenbeTro.Models;
using ZenbeTro;
using ZenbeTro.Helpers;
using System.Windows;

using ZenbeTro.Engines;

using static ZenbeTro.Helpers.LoggingHelper;

namespace ZenbeTro
{
    public partial class ControlEngine : IDisposable
    {
        private void Ble_StatMessageReceived((double Amps, double Volts) data, ChargingProfileRecorder.BleSession session)
        {
            // The recorder is checked and fed under one gate, so a stop here and an Observe from a
            // concurrent report cannot interleave.
            lock (externalRecordingGate)
            {
                if (externalRecording != null)
                {
                    // Stop if no longer the connected voltmeter. The guard is position-independent, so
                    // it holds whether or not the recorder is subscribed to the event.
                    if (ble?.IsConnected != true
                        || ble.currentDeviceAddress != session.Address
                        || ble.ConnectionGeneration != session.Generation
                        || !ReferenceEquals(App.ControlEngine, this))
                    {
                        // Any mismatch ends the recording for good: a different address, a newer
                        // generation, a dropped link or a replaced engine all mean this sample is
                        // not from the voltmeter being recorded.
                        externalRecording.Stop();
                        externalRecording = null;
                    }
                }
                // The null-conditional call matters because the block above may have just stopped
                // and cleared the recorder. A sample from a link that no longer matches is then
                // dropped, not observed.
                externalRecording?.Observe(session, data.Amps, data.Volts);
            }

            // The link check and the sample write share stateLock with the disconnect reset. A
            // sample can therefore never land after the reset has cleared it.
            lock (stateLock)
            {
                // Match RecordPowerSample below: the sample is bound to the connection link (address +
                // generation). Writing the shared field outside stateLock raced with the reset on a
                // disconnect and caused intermittent BeginCharging skips on reconnect (SOC stuck at 0%).
                if (ble?.IsCurrentLink(session.Address, session.Generation) != true) return;

                // Samples are kept only while charging is wanted and not paused on purpose, so the
                // charging status never reports power from an idle or paused output. Watts are
                // voltage times current; for example 5.0 V at 2.0 A gives 10 W.
                if (lastDesiredChargingState == PowerState.Charging && !vars.chargingIntentionallyPaused)
                {
                    chargingStatusPowerSample = ChargingStatusPowerSample.Observe(
                        chargingStatusPowerSample,
                        session.Address,
                        session.Generation,
                        session.ArrivedUtc,
                        data.Amps * data.Volts,
                        ble.HeartbeatIntervalSeconds);
                }
            }

            // These calls run even when the link check above returned early from the locked block,
            // because that return only leaves the method after it. A stale sample never reaches
            // them.
            RecordPowerSample(data.Volts, data.Amps);
            _energyService.UpdateValues(data.Amps, data.Volts, session);

            // The refresh comes last so the status reads the sample, power record and energy
            // values stored just above.
            RefreshChargingStatus();   // prompt Charging StatusTip copy when STAT arrives between heartbeats
        }


        private void OnOutputStateReceived(int state)
        {
            // The generation is read before taking the lock, so the stamp names the link that was
            // current when the report arrived.
            var link = ble?.ConnectionGeneration;
            lock (stateLock)
            {
                // Stamp the link generation so a notification arriving on a link that has since
                // dropped can be recognised as stale instead of speaking for the new device.
                outputOn = state == 1;
                outputReportGeneration = link;

                // A cut to write off arms on the same tagged link; when the device confirms it
                // stopped, the window closes and the buffered output stays off for the plug-in.
                if (state == 0 && pendingLimitCut is var cut
                    && cut.HasValue && link.HasValue && cut.Value.ConnectionGeneration == link.Value
                    && DateTimeOffset.UtcNow <= cut.Value.Expires)
                {
                    stoppedOutputForLimit = true;
                }
                // An on report always clears the flag, so the output is never treated as stopped
                // for the limit once the device says it is on.
                if (state == 1) stoppedOutputForLimit = false;
                // Any output report consumes the pending cut, matched or not, so one cut can be
                // confirmed at most once.
                pendingLimitCut = null;
            }

            ReflectReportedOutput(state);
            RefreshChargingStatus();
        }

        private void OnTimerOnReceived(int seconds)
        {
            lock (stateLock)
            {
                chargingFailsafe.ReceiveTimerOn(seconds);
            }
        }

        private void OnTimerModeReceived(int mode)
        {
            lock (stateLock)
            {
                chargingFailsafe.ReceiveMode(mode);
                // Any mode other than 2 means no sleep plan is active on the device, so the
                // confirmed plan address is dropped.
                if (mode != 2)
                {
                    programmedSleepPlanAddress = null;
                    return;
                }

                // The readback confirms the last device we were handed. A result from a device that
                // has since been replaced gets its own commit and never confirms the new one.
                if (pendingSleepPlanAddress is { } address) { programmedSleepPlanAddress = address; pendingSleepPlanAddress = null; }
            }
        }

        private async Task ArmChargingFailsafe(
            BluetoothEngine connection,
            CancellationToken token,
            long? owner = null)
        {
            if (token.IsCancellationRequested || !connection.IsConnected) return;
            if (!DesktopChargingPolicy.UsesLegacyEstimatedTimers(
                    connection.IsLaptopService,
                    FirmwareVersionThisConnection)) return;
            if (owner is { } authorized && !AutomaticMayWrite(authorized)) return;

            // The device timer takes at most 65535 s. A 70000 s estimate is sent as 65535.
            var estimatedSeconds = (int)Math.Min(
                schedulerEngine.GetChargeTimeToLevel(
                    (int)vars.targetChargeLevel),
                MaxTimerSeconds);
            // A zero or negative estimate means there is nothing to time, so no failsafe is armed
            // and nothing is written.
            if (estimatedSeconds <= 0) return;

            lock (stateLock)
            {
                // The failsafe records its start before the writes. A timer report arriving during
                // the writes then has a begun failsafe to match against.
                chargingFailsafe.Begin(estimatedSeconds, DateTimeOffset.UtcNow);
            }

            // Keep both leading writes guarded: the final cancellation check and a new-device connect
            // can race their gap. Keyword owner avoids shifting SendOwnedAsync's optional interrupts.
            if (!await SendOwnedAsync(connection, $"AT+TMON{estimatedSeconds}",
                    token, owner: owner))
                return;
            // A failed first write stops the sequence, so the off timer is never set without its
            // on timer.
            if (!await SendOwnedAsync(connection, "AT+TMOF0",
                    token, owner: owner))
                return;
            // The connection is checked again after the awaits because the link may have dropped
            // while writing.
            if (token.IsCancellationRequested || !connection.IsConnected) return;

            lock (stateLock)
            {
                // The mode is marked as sent only after both timers were written, before the
                // activating command goes out.
                chargingFailsafe.MarkModeSent();
            }

            await SendOwnedAsync(connection, "AT+PWMT1",
                token, owner: owner);
        }

        private async Task RefreshChargeDeadlineAsync(
            BluetoothEngine connection,
            CancellationToken token,
            long owner)
        {
            if (connection?.IsConnected != true
                || !ReferenceEquals(connection, ble)
                || !connection.SupportsChargeDeadline
                || ZenbeTro.Services.Firmware.FirmwareUpdateGate.IsUpdating
                || !batteryEngine.HasCurrentPercent
                || !AutomaticMayWrite(owner))
                return;

            var currentLevel = (int)batteryEngine.chargeLevel;
            var limit = (int)vars.targetChargeLevel;
            // A level at or above the limit needs no deadline. A negative level means the level is
            // unknown, and a limit above 100 cannot be encoded in three digits.
            if (currentLevel < 0 || currentLevel >= limit || limit > 100)
                return;

            var estimatedSeconds = (int)Math.Min(
                schedulerEngine.GetChargeTimeToLevel(limit), MaxTimerSeconds);
            if (estimatedSeconds <= 0)
                return;

            // A write per heartbeat is not needed: only send when the encoded payload changes or a
            // quiet thirty-second liveness window has elapsed on the same link.
            var generation = connection.ConnectionGeneration;
            var now = Environment.TickCount64;
            lock (stateLock)
            {
                // The send is skipped only when the same link, level and target were sent under 30
                // s ago. TickCount64 is subtracted unchecked, so the difference stays a plain
                // elapsed count.
                if (lastChargeDeadline is var previous && previous.HasValue
                    && previous.Value.Generation == generation
                    && previous.Value.Current == currentLevel
                    && previous.Value.Target == limit
                    && unchecked(now - previous.Value.SentTickMs) < 30_000)
                    return;
                // The record is stamped before the await, so a heartbeat arriving during the send
                // sees it and does not send a duplicate.
                lastChargeDeadline = (generation, currentLevel, limit, now);
            }

            // Header: current %, target %, then a five-digit estimate clamped at AT+TMON's 65535 s
            // device maximum.
            await SendOwnedAsync(connection,
                FormattableString.Invariant($"AT+LDLN{currentLevel:D3}{limit:D3}{estimatedSeconds:D5}"),
                token, owner);
        }

        private async void OnEnergyValuesChanged(
            double watts,
            double amps,
            double volts,
            StatusMessageArgs<(double Watts, double Current, double Voltage)> messageArgs)
        {
            // The checker predicates below read lastWatts, so it must be set first.
            lastWatts = watts;
            lastWattsUpdate = DateTime.Now;

            // --- Always check input power regardless of intended state ---
            TryCancelCheckerOnPredicate(pio20CheckerCts, () => { return (lastWatts < ThresholdPIO20); });
            // Two checker pairs use the same 3 W threshold from opposite sides. Each checker is
            // cancelled once the reading passes to its side.
            TryCancelCheckerOnPredicate(pio21CheckerCts, () => { return (lastWatts > ThresholdPIO21); });
            TryCancelCheckerOnPredicate(pdmo1CheckerCts, () => { return (lastWatts < ThresholdPDMO1); });
            // The PDMO2 check does not apply to laptop-service devices.
            if (ble?.IsLaptopService != true)
            {
                TryCancelCheckerOnPredicate(pdmo2CheckerCts, () => { return (lastWatts > ThresholdPDMO2); });
            }
            if (lastDesiredChargingState == PowerState.Charging && !controlEngineDisposed)
            {
                // This is an async void handler, so an exception escaping here would go
                // unobserved. Refresh failures are only logged.
                try
                {
                    await RefreshChargeDeadlineAsync(
                        ble, CancellationToken.None, CaptureAutomaticOwnership());
                }
                catch (Exception refreshException)
                {
                    LoggingHelper.Log("Charge deadline refresh: " + refreshException.Message);
                }
            }
        }

        private void OnChargedAmountReceived(double currentWh)
        {
            LoggingHelper.Log($"Charged amount received: {currentWh} Wh");
        }

        private void ChargedAmount_ChargingAmountTestFinished(double Wh)
        {
        }

        private void OnHardwareVersionReceived(string version)
        {
            LoggingHelper.Log("Hardware version received: " + version);
        }

        /// <summary>
        /// The Sysanix firmware version of the connected Sysanix as a pure integer (e.g. 100
        /// for FW1.00, 123 for FW1.23), parsed from the +OK AT+VER reply so it stays
        /// comparable to the numeric firmware constants (MinFirmwareForOadi,
        /// MinFirmwareForSleepPlan). Cleared on disconnect; null until known again.
        /// </summary>
        public int? FirmwareVersionThisConnection { get; private set; } = null;

        private async void OnFirmwareVersionReceived(string version)
        {
            LoggingHelper.Log("Firmware version received: " + version);
            try
            {
                // Parse the firmware version once into an integer comparable to the numeric
                // firmware constants (MinFirmwareForOadi, MinFirmwareForSleepPlan) and store it for
                // the rest of this connection - callers compare the cached number instead of
                // re-parsing a version string.
                var match = Regex.Match(version ?? "", @"\d+");
                // A version string with no digits fails the parse and leaves the cached version
                // unchanged.
                if (!int.TryParse(match.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fwVersion))
                    return;
                // The version is cached before the disposal check, so it is kept even when no
                // follow-up queries are sent.
                FirmwareVersionThisConnection = fwVersion;
                if (ControlEngineDisposed || ble == null) return;

                // Learn from the device whether an OADI firmware update is available - asked once per connection.
                if (fwVersion >= MinFirmwareForOadi && !oadiQuerySentThisConnection)
                {
                    // The flag is set before the await, so a second version report arriving during
                    // the send does not query again.
                    oadiQuerySentThisConnection = true;
                    await ble.SendString("AT+OADI?");
                }

                // Capability checks follow firmware: the PD-supply query is sent only to
                // laptop-service devices, once FW is known.
                if (fwVersion >= 19)
                {
                    // The connection is re-read after the earlier await, since the link may have
                    // changed in between.
                    if (ble?.IsLaptopService == true)
                        await ble.SendString("AT+PIO2?");
                }

                // Stuck-charger check. The query itself stays once-per-connection on
                // laptop-service devices.
                if (ChargerStuckPrompt.ShouldQuery(fwVersion))
                {
                    if (ble?.IsLaptopService == true && !chargerStuckQuerySentThisConnection)
                    {
                        // The flag is set before sending, so at most one stuck-charger query goes
                        // out per connection.
                        chargerStuckQuerySentThisConnection = true;
                        await ble.SendString("AT+PDLK?");
                    }
                }
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log("OnFirmwareVersionReceived failed: " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Where the learned pause-mode mouse drain is stored between restarts.
        /// </summary>
        private static string SleepDrainFilePath => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenbeTro", "sleep_drain.json");

        /// <summary>
        /// The learned pause-mode drain, or 0 while the app is still on its first nights.
        /// </summary>
        private static double LoadLearnedSleepDrain()
        {
            try
            {
                string filePath = SleepDrainFilePath;
                if (!File.Exists(filePath)) return 0;
                // A missing key, a file that is not valid JSON, or a non-positive value all read
                // as 0, which callers treat as not yet learned.
                double v = JObject.Parse(File.ReadAllText(filePath)).Value<double?>("PctPerHour") ?? 0;
                return v > 0 ? v : 0;
            }
            catch { return 0; }
        }

        private static void SaveLearnedSleepDrain(double value)
        {
            try
            {
                string filePath = SleepDrainFilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                JObject data = new JObject { ["PctPerHour"] = value };
                // The file is overwritten whole each time and holds only the latest blended
                // figure.
                File.WriteAllText(filePath, data.ToString());
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log("Could not save the sleep drain: " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// The mouse's estimated idle drain while pause mode is on, in % of capacity per hour:
        /// the learned value when one exists, the fixed fallback until then.
        /// </summary>
        private static double SleepDrainPctPerHour
        {
            get
            {
                // The file is read on every access, so a value saved by LearnSleepDrain is picked
                // up by the next plan.
                double learned = LoadLearnedSleepDrain();
                return learned > 0 ? learned : DefaultSleepDrainPctPerHour;
            }
        }

        /// <summary>
        /// Checks one pause-mode timer's write against its deadline. A write that neither lands nor fails
        /// within the window counts as failed and holds the whole plan off.
        /// </summary>
        private async Task<bool> SendSleepPlanCommandAsync(
            BluetoothEngine connection,
            string command,
            long owner)
        {
            if (connection?.IsConnected != true || !AutomaticMayWrite(owner)) return false;
            var link = connection.ConnectionGeneration;
            // Continuations run asynchronously so the outcome callback does not resume this method
            // inline on the sender's thread.
            var written = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            // The write is only transmitted while the owner may still write on the same link.
            try
            {
                // The predicate is evaluated at transmit time. A write queued before a reconnect
                // or an ownership change is then never sent on the new link.
                await connection.SendString(command,
                    System.Threading.CancellationToken.None, nameof(ControlEngine),
                    () => AutomaticMayWrite(owner)
                        && DeviceConnectionPolicy.MayTransmit(
                            link, connection.ConnectionGeneration, connection.IsConnected),
                    outcome => written.TrySetResult(outcome));
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Sleep: {command} failed: {ex.Message}", nameof(ControlEngine));
                return false;
            }

            // SendString can resolve before the outcome of the write is reported. A local watchdog
            // bounds the wait for that outcome.
            return await Task.WhenAny(written.Task,
                       Task.Delay(SleepPlanWriteTimeout)) == written.Task
                   && written.Task.Result;
        }

        /// <summary>
        /// When pause mode needs a timer: computes the mouse's drain during the next sleep and after
        /// how long to top up, and arms AT+TMOF (off window while idling) plus AT+TMON (on window to the
        /// top-up) with AT+PWMT2 - as three sequenced writes. The device ends its idle phase at the top-up
        /// itself and resumes idling only when the level has fallen back to the pause point.
        /// </summary>
        private async Task SendSleepChargePlan(long owner)
        {
            if (ble == null || !ble.IsConnected) return;
            if (!AutomaticMayWrite(owner)) return;
            if (!DesktopChargingPolicy.UsesLegacyEstimatedTimers(
                    ble.IsLaptopService, FirmwareVersionThisConnection))
                return;
            // An unknown version is null, the comparison is then false, and no plan is sent.
            if (!(FirmwareVersionThisConnection >= MinFirmwareForSleepPlan)) return;
            if (lastDesiredChargingState == PowerState.Charging) return;

            int soc = (int)batteryEngine.chargeLevel;
            int limit = (int)vars.targetChargeLevel;
            int resume = SleepChargePlanRules.ResumeLevel(
                limit, vars.settings.AllowedChargeDrop);
            // At or below the resume level there is nothing to idle down through, so no plan is
            // armed.
            if (soc <= resume)
            {
                LoggingHelper.Log($"Sleep: no charge plan for the Sysanix (SoC {soc}%, limit {limit}%, resume {resume}%)");
                return;
            }

            double drain = SleepDrainPctPerHour;
            // The on window must cover recharging from the resume level back to the limit.
            var chargeSeconds = schedulerEngine.GetChargeTimeBetweenLevels(resume, limit);
            if (!SleepChargePlanRules.TryCompute(
                    soc, resume, drain, chargeSeconds, MaxTimerSeconds,
                    out var timers))
            {
                LoggingHelper.Log(
                    $"Sleep: no charge plan for the Sysanix (SoC {soc}%, limit {limit}%, resume {resume}%, charge {chargeSeconds} s)");
                return;
            }
            int offSeconds = (int)timers.OffSeconds;
            int onSeconds = (int)timers.OnSeconds;

            // Remember the device the plan is sent to, so the mode readback confirms only this device.
            var connection = ble;
            // The connection and address are captured once, so all three writes and the readback
            // match go to the same device even if ble is replaced meanwhile.
            var deviceAddress = connection.currentDeviceAddress;

            // Three sequenced owned writes: off window, then on window, then activate.
            if (!await SendSleepPlanCommandAsync(connection, $"AT+TMOF{offSeconds}", owner)) return;
            if (!await SendSleepPlanCommandAsync(connection, $"AT+TMON{onSeconds}", owner)) return;
            lock (stateLock)
            {
                // The pending address is set before the activate command. The mode-2 readback can
                // arrive right after it, and it confirms only this pending device.
                pendingSleepPlanAddress = deviceAddress;
            }
            if (!await SendSleepPlanCommandAsync(connection, "AT+PWMT2", owner))
            {
                lock (stateLock)
                {
                    // The pending address is cleared only if it still names this device. A newer
                    // plan's pending address is left in place.
                    if (pendingSleepPlanAddress == deviceAddress)
                        pendingSleepPlanAddress = null;
                }
                return;
            }

            LoggingHelper.Log($"Sleep: charge plan for the Sysanix: AT+TMOF{offSeconds} AT+TMON{onSeconds} AT+PWMT2 (SoC {soc}%, limit {limit}%, resume {resume}%, drain {drain:0.0}%/h)");
        }

        /// <summary>
        /// Called at wake: the battery report that ended the sleep is already in hand,
        /// so the night's drain can be learned sooner than the next healthy cut.
        /// </summary>
        private void LearnSleepDrain()
        {
            // The start is cleared before any check, so each sleep is learned at most once, even
            // when the measurement is discarded.
            if (sleepStartTime == null) return;
            DateTime start = sleepStartTime.Value;
            sleepStartTime = null;

            double hours = (DateTime.UtcNow - start).TotalHours;
            double drop = (double)sleepStartLevel - (double)batteryEngine.chargeLevel;
            // Sleeps under 20 minutes or drops under 1 % are ignored.
            if (hours < 1d / 3 || drop < 1) return; // too short or noisy to tell apart from wake-ups and reports

            // The rate is bounded from 0.3 %/h up to ThresholdPDMO1. For example, 4 % over 8 h
            // gives 0.5 %/h.
            double observed = Math.Min(Math.Max(drop / hours, 0.3), ThresholdPDMO1);

            // Blending with the stored figure keeps the learned value free of outliers.
            double stored = LoadLearnedSleepDrain();
            // With a stored 1.0 and an observed 0.5, the new value is 0.7 × 1.0 + 0.3 × 0.5 =
            // 0.85.
            double learnedValue = stored > 0 ? stored * 0.7 + observed * 0.3 : observed; // exponential smoothing towards the new observation
            SaveLearnedSleepDrain(learnedValue);
            LoggingHelper.Log($"Sleep: battery fell {(int)drop}% in {hours:0.0} h; sleep drain now {learnedValue:0.00}%/h");
        }

        private void OnCapabilitiesReceived(long capabilities)
        {
            LoggingHelper.Log($"Device capabilities received: {capabilities}");

            // Bit 0x10 of the capability mask is read as PD support. It is logged only; the mask
            // itself is passed on.
            bool hasPdCapability = (capabilities & Constants.CAPA_PD) != 0;
            LoggingHelper.Log($"Device PD capability: {hasPdCapability}");
            AttachPassthroughForConnectedDevice(capabilities);
            SendPersistedCompleteDarkMode(capabilities);
        }

        /// <summary>
        /// Replays the selected Complete-mode policy on connect. The gate decides whether the
        /// current link is ready for it; when it is not, nothing is written.
        /// </summary>
        private void SendPersistedCompleteDarkMode(long capabilities)
        {
            if (ControlEngineDisposed || ble == null || vars == null) return;
            var address = ble.currentDeviceAddress;
            // When the in-memory settings belong to another device, the connected device's stored
            // settings are loaded, so its own policy is replayed.
            var settings = vars.settings?.DeviceAddress == address
                ? vars.settings
                : settingsManager?.LoadSettings(address);
            if (settings == null) return;
            // The generation is captured once and given to both the gate and the send, so the
            // command stays bound to this link.
            var link = ble.ConnectionGeneration;
            var command = ble.DarkModeGate.TryBuildReadyCommand(
                link,
                ble.IsConnected,
                ble.ConnectedServiceUuid,
                capabilities,
                settings.CompleteDarkMode);
            if (command == null) return;

            LoggingHelper.Log(
                "Applying persisted Complete LED Darkness on connect: " + command,
                nameof(ControlEngine));

            ble.SendDarkModeCommand(command, link);
        }

        /// <summary>
        /// Asks the main window to show the stuck-charger prompt for a device report.
        /// Laptop-service devices only; a report without a message shows nothing.
        /// </summary>
        private void OnChargerStuckReported(string payload)
        {
            if (ble?.IsLaptopService != true) return;
            if (ChargerStuckPrompt.StateFromPayload(payload) is not { } state) return;
            LoggingHelper.Log($"Charger stuck report: {state} (OK+PDLK:{payload})");
            // The main window is asked only when the tracker returns true for this state and a
            // message exists for it. It may be missing, so the call is null-conditional.
            if (chargerStuckTracker.Update(state)
                && ChargerStuckPrompt.MessageFor(state) is { } copy)
            {
                (System.Windows.Application.Current?.MainWindow as MainWindow)?
                    .NotifyChargerStuck(copy.Title, copy.Message);
            }
        }

        private void OnPdSupplyStatusReceived(bool isPdSupply)
        {
            var link = ble?.ConnectionGeneration;
            LoggingHelper.Log($"PD supply status received: {isPdSupply}");
            lock (stateLock)
            {
                isPdSupplyAvailable = isPdSupply;
                // The report is stamped with its link, so it can be recognised as stale after a
                // reconnect.
                pdSupplyReportGeneration = link;
            }
        }

        private void OnPdmoStateReceived(int pdmoState)
        {
            LoggingHelper.Log($"PDMO state received: {pdmoState}");
            lock (stateLock)
            {
                currentPdmoState = pdmoState;
                // Stamp so a low-power notification from a previous link is recognisably stale.
                lowPowerReportGeneration = pdmoState == 1 ? ble?.ConnectionGeneration : null;
            }

            // When using PD supply we still receive PDMO reports. For buffered discharge detect the
            // transition PDMO1 -> PDMO2 to clear the state.
            if (vars.settings.BufferedDischargeWhilePaused && wasPausedWithPDMO1 && pdmoState == 2)
            {
                LoggingHelper.Log("Detected transition from PDMO1 to PDMO2 - buffered discharge deactivated");
                wasPausedWithPDMO1 = false;
            }

            RefreshChargingStatus();
        }

        private async void OnScheduledCharge()
        {
            try
            {
                if (ControlEngineDisposed)
                {
                    LoggingHelper.Log("ControlEngine.OnScheduledCharge - Aborting: engine disposed");
                    return;
                }
                if (vars == null || vars.settings == null)
                {
                    LoggingHelper.Log("ControlEngine.OnScheduledCharge - Aborting: vars or vars.settings is null");
                    return;
                }
                if (schedulerEngine == null)
                {
                    LoggingHelper.Log("ControlEngine.OnScheduledCharge - Aborting: schedulerEngine is null");
                    return;
                }
                if (_deviceScannerStatusHandler == null || _schedulerStatusMessageHandler == null)
                {
                    LoggingHelper.Log("ControlEngine.OnScheduledCharge - Aborting: status handlers are null");
                    return;
                }

                // The index is the day of the next schedule and selects the localized short day
                // name.
                var day = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[schedulerEngine.DayOfNextSchedule];
                _schedulerStatusMessageHandler.UpdateSchedulerStatus($"{schedulerEngine.NextTopUpLevel}% by\n{day}, {schedulerEngine.TimeOfTheNextSchedule}");
                await TakeChargeAction("ControlEngine.OnScheduledCharge", false);
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log("OnScheduledCharge failed: " + ex.Message); } catch { }
            }
        }

        private async void OnSchedulerStopped()
        {
            try
            {
                if (ControlEngineDisposed)
                {
                    LoggingHelper.Log("ControlEngine.OnSchedulerStopped - Aborting: engine disposed");
                    return;
                }
                if (_schedulerStatusMessageHandler == null)
                {
                    LoggingHelper.Log("ControlEngine.OnSchedulerStopped - Aborting: _schedulerStatusMessageHandler is null");
                    return;
                }

                _schedulerStatusMessageHandler.UpdateSchedulerStatus("");
                await TakeChargeAction("ControlEngine.OnSchedulerStopped", false);
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log("OnSchedulerStopped failed: " + ex.Message); } catch { }
            }
        }

        private async void OnSchedulerTimerFinished()
        {
            try
            {
                if (ControlEngineDisposed)
                {
                    LoggingHelper.Log("ControlEngine.OnSchedulerTimerFinished - Aborting: engine disposed");
                    return;
                }
                await TakeChargeAction("ControlEngine.OnSchedulerTimerFinished", false);
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log("OnSchedulerTimerFinished failed: " + ex.Message); } catch { }
            }
        }

        private void OnNextScheduleUpdated(bool reset)
        {
            if (ControlEngineDisposed)
            {
                LoggingHelper.Log("ControlEngine.OnNextScheduleUpdated - Aborting: engine disposed");
                return;
            }
            if (vars == null || vars.settings == null)
            {
                LoggingHelper.Log("ControlEngine.OnNextScheduleUpdated - Aborting: vars or vars.settings is null");
                return;
            }
            if (schedulerEngine == null)
            {
                LoggingHelper.Log("ControlEngine.OnNextScheduleUpdated - Aborting: schedulerEngine is null");
                return;
            }
            if (_schedulerStatusMessageHandler == null)
            {
                LoggingHelper.Log("ControlEngine.OnNextScheduleUpdated - Aborting: _schedulerStatusMessageHandler is null");
                return;
            }

            LoggingHelper.Log($"OnNextScheduleUpdated called - reset={reset}, SchedulerEnabled={vars.settings.ChargingSchedulerEnabled}", nameof(ControlEngine));

            // A disabled scheduler or a reset clears the status text. The target is still
            // re-checked, because leaving a window raises no other event.
            if (!vars.settings.ChargingSchedulerEnabled || reset)
            {
                LoggingHelper.Log($"OnNextScheduleUpdated: Clearing scheduler status - SchedulerEnabled={vars.settings.ChargingSchedulerEnabled}, reset={reset}", nameof(ControlEngine));
                _schedulerStatusMessageHandler.UpdateSchedulerStatus("");
                // Leaving an enforced window stops without an event - re-apply the target once.
                ApplyScheduleTargetIfChanged();
                return;
            }

            var day = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[schedulerEngine.DayOfNextSchedule];
            var scheduleText = $"{schedulerEngine.NextTopUpLevel}% by\n{day}, {schedulerEngine.TimeOfTheNextSchedule}";
            // Base-limit deviation is an event, not STAT state: mention it only while the base is
            // actually enforced, so the Charging panel keeps stating what is true right now.
            if (!vars.chargingSchedulerActive && schedulerEngine.IsInBaseEnforcementWindow())
                scheduleText += $" · Base {schedulerEngine.EffectiveChargeLimit()}%";
            LoggingHelper.Log($"OnNextScheduleUpdated: Updating scheduler status - DayOfNextSchedule={schedulerEngine.DayOfNextSchedule}, NextTopUpLevel={schedulerEngine.NextTopUpLevel}, TimeOfTheNextSchedule={schedulerEngine.TimeOfTheNextSchedule}, scheduleText='{scheduleText}'", nameof(ControlEngine));
            _schedulerStatusMessageHandler.UpdateSchedulerStatus(scheduleText);
            ApplyScheduleTargetIfChanged();
        }

        // Re-apply the charge target when the effective level (schedule target, or base limit
        // outside it) moved past what is applied. Skipped during the initial evaluation: the
        // connect flow takes it right after.
        private void ApplyScheduleTargetIfChanged()
        {
            // During the first evaluation after connect, the connect flow applies the target
            // itself, so applying it here would duplicate it.
            if (isInitialChargeDecision)
                return;
            if (ble?.IsConnected == true && vars.targetChargeLevel != schedulerEngine.EffectiveChargeLimit())
                App.TakeChargeAction("ApplyScheduleTargetIfChanged", false);
        }

        private async void Ble_OnSysanixConnectionChanged(object sender, string sysanixDescription, bool isConnected)
        {
            try
            {
                if (ControlEngineDisposed)
                {
                    LoggingHelper.Log("ControlEngine.Ble_OnSysanixConnectionChanged - Aborting: engine disposed");
                    return;
                }

                // The manual switch is invalidated before the null checks, so a link loss always
                // clears it even when the engine is half torn down.
                if (!isConnected)
                {
                    InvalidateManualSwitchForLinkLoss(nameof(Ble_OnSysanixConnectionChanged));
                }

                if (ble == null)
                {
                    LoggingHelper.Log("ControlEngine.Ble_OnSysanixConnectionChanged - Aborting: ble is null");
                    return;
                }
                if (vars == null)
                {
                    LoggingHelper.Log("ControlEngine.Ble_OnSysanixConnectionChanged - Aborting: vars is null");
                    return;
                }

                var connectionChangedId = "ChargeWatcher: Ble_OnSysanixConnectionChanged";
                if (isConnected)
                {
                    LoggingHelper.Log(connectionChangedId);
                    // A fresh connection clears the intended-disconnect flag, so a later unplanned
                    // loss triggers a reconnect again.
                    vars.intendedDisconnect = false;
                    _deviceScannerStatusHandler?.SetScannerStatusMessage("Reconnected");
                }
                else
                {
                    // The link-scoped caches are cleared under stateLock, so handlers holding the
                    // lock never see some cleared and others not.
                    lock (stateLock)
                    {
                        // Everything a session learned about the device is dropped on loss: a PD- or low-power
                        // report, the charging sample, the output and waiting caches all describe a device
                        // that is gone. Keeping them let the buffered-output check observe a stale PD/low
                        // supply first and silently restore output with no connection at all.
                        pdSupplyReportGeneration = null;
                        chargingStatusPowerSample = null;
                        outputOn = null;
                        outputReportGeneration = null;
                        lowPowerReportGeneration = null;
                        chargingFailsafe.Reset();
                        pendingSleepPlanAddress = null;
                        pendingLimitCut = null;
                        stoppedOutputForLimit = restoreBufferedOutput = false;
                        lastChargingStatus = null;
                    }
                    // The per-connection flags are reset, so the next connection parses the
                    // version again and re-sends its one-time queries.
                    FirmwareVersionThisConnection = null;
                    oadiQuerySentThisConnection = false;
                    chargerStuckQuerySentThisConnection = false;
                    wasPausedWithPDMO1 = false;
                    currentPdmoState = null;
                    ResetHardwareLimiterTracking();

                    // An intended disconnect keeps the cleared state but starts no reconnect.
                    if (vars.intendedDisconnect)
                    {
                        return;
                    }

                    LoggingHelper.Log("Cancel the current take charge action", nameof(Ble_OnSysanixConnectionChanged));
                    // A charge action still running for the lost link is cancelled before
                    // reconnecting.
                    checkChargeActionCancellationTokenSource?.Cancel();
                    if (ControlEngineDisposed || ble == null || vars == null)
                    {
                        LoggingHelper.Log("ControlEngine.Ble_OnSysanixConnectionChanged - Aborting: engine disposed or references null during disconnect handling");
                        return;
                    }

                    // Reset waiting state when connection is lost
                    WaitingForPowerStateConfirmation = false;
                    // Pending confirmation is dropped, so a report from the new link is not
                    // matched against a wait started on the old one.
                    expectedPowerState = PowerState.Stable;
                    LoggingHelper.Log("Reset WaitingForPowerStateConfirmation due to connection loss");

                    _deviceScannerStatusHandler?.SetScannerStatusMessage("Reconnecting...");
                    _deviceScannerStatusHandler?.SetChargingStatusMessage("Reconnecting…\nWaiting for Sysanix");

                    if (ActiveDevice == null)
                    {
                        LoggingHelper.Log("ControlEngine.Ble_OnSysanixConnectionChanged - Aborting: ActiveDevice is null");
                        return;
                    }

                    // While suspended the reconnect is tagged as a device connection change; otherwise
                    // failures of the silent reconnect are logged and treated as a failed reconnect.
                    SilentReconnectResult reconnectResult;
                    // Only the non-suspended path catches reconnect errors locally. An exception
                    // while suspended reaches the outer catch and skips the result handling.
                    if (vars.isSuspended)
                    {
                        reconnectResult = await ble.SilentReconnect(ActiveDevice.deviceAddress, true, 3, "DeviceConnectionChanged", defaultCancellationTokenSource.Token);
                    }
                    else
                    {
                        try
                        {
                            reconnectResult = await ble.SilentReconnect(ActiveDevice.deviceAddress, true, 3, connectionChangedId, defaultCancellationTokenSource.Token);
                        }
                        catch (Exception e)
                        {
                            LoggingHelper.Log($"An error occurred during silent reconnect: {e.Message}", $"[{nameof(ControlEngine)}] {nameof(Ble_OnSysanixConnectionChanged)}");
                            reconnectResult = SilentReconnectResult.Failed;
                        }
                    }

                    // The engine may be disposed during the reconnect await. Its result is then
                    // not applied.
                    if (ControlEngineDisposed)
                    {
                        LoggingHelper.Log("Silent reconnect finished after control engine got disposed", $"{nameof(ControlEngine)}.{nameof(Ble_OnSysanixConnectionChanged)}");
                        return;
                    }

                    // The result is handled before the status text is set, so the text reflects
                    // the outcome after it has been acted on.
                    await HandleSilentReconnectResult(reconnectResult);
                    switch (reconnectResult)
                    {
                        case SilentReconnectResult.Reconnected:
                            _deviceScannerStatusHandler?.SetScannerStatusMessage("Reconnected");
                            break;
                        case SilentReconnectResult.Failed:
                            _deviceScannerStatusHandler?.SetScannerStatusMessage("Reconnect failed");
                            break;
                        case SilentReconnectResult.Cancelled:
                            _deviceScannerStatusHandler?.SetScannerStatusMessage("Disconnected");
                            break;
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log("Ble_OnSysanixConnectionChanged failed: " + ex.Message); } catch { }
            }
        }
    }
}
