/*
 * Sends bounded commands over the Bluetooth connection, both for Manual Switch queries and for
 * data passthrough mode changes. Each write is checked again at the moment it is sent: the link
 * must be unchanged, no firmware update may be running, and neither Manual Switch nor a newer
 * passthrough generation may have taken over. A mode change from a direct call, a card tap or a
 * reconcile runs through CommitModeAsync, which updates settings and the passthrough policy under
 * passthroughGate, then drains the policy's commands through SendGuardedAsync, and rolls back when
 * nothing was written. Manual Switch state and pendingOutputReply are guarded by manualGate, and
 * the passthrough policy by passthroughGate.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using ZenbeTro.Helpers;

namespace ZenbeTro
{
    public partial class ControlEngine : IDisposable
    {
        // Queues one Manual Switch command and waits, bounded, for its write outcome.
        // A command that could not be queued is abandoned and reported as not written.
        private async Task<ZenbeTro.Engines.ManualSwitch.ManualWriteResult> SendBoundAsync(
            BluetoothEngine connection, long link,
            ZenbeTro.Engines.ManualSwitch.ManualSwitchCommand command,
            Func<bool> stillValid, Action onClaimed)
        {
            // Only the queueing call is inside the try. A fault of the task that SendString
            // returns goes to the OnlyOnFaulted continuation and is logged, so it never reaches
            // the catch below.
            try
            {
                // The claim lambda is evaluated when the write is about to happen, not now. It
                // requires that this connection is still the engine's ble, that the link captured
                // by the caller may still transmit, that no firmware update is in progress, and
                // that the caller's stillValid still returns true.
                connection.SendString(
                    command.Text,
                    System.Threading.CancellationToken.None,
                    "manualSwitch",
                    () => command.TryClaim(() => ReferenceEquals(ble, connection)
                        && ZenbeTro.Engines.DeviceConnectionPolicy.MayTransmit(
                            link, connection.ConnectionGeneration, connection.IsConnected)
                        && !ZenbeTro.Services.Firmware.FirmwareUpdateGate.IsUpdating
                        && stillValid(), onClaimed),
                    command.ReportOutcome)
                    .ContinueWith(
                        t => LoggingHelper.Log(
                            "Manual Switch: " + command.Text + " send failed: "
                            + t.Exception?.GetBaseException().Message, nameof(ControlEngine)),
                        TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            { // the command could not be queued: nothing reached the device
                // This runs only when SendString itself throws. The command is abandoned and
                // NotWritten is returned at once, without waiting on the write window.
                command.Abandon();
                LoggingHelper.Log(
                    "Manual Switch: " + command.Text + " could not be queued: " + ex.Message,
                    nameof(ControlEngine));
                return ZenbeTro.Engines.ManualSwitch.ManualWriteResult.NotWritten;
            }
            // The wait is limited to WriteWindow and ends early if manualLifetime is cancelled.
            return await command.AwaitAsync(
                ZenbeTro.Engines.ManualSwitch.ManualSwitchTiming.WriteWindow,
                manualLifetime.Token);
        }

        // The device's hardware limiter became active. With manual mode off only the
        // manual generation is bumped, so queued manual attempts go stale; with manual
        // mode on, manual mode ends and listeners are notified.
        private void InvalidateManualSwitchForLiveAuto()
        {
            // The disposal check, the mode flag and the generation bump are all done under one
            // manualGate section, so they stay consistent with other manual-mode code that takes
            // the same lock.
            lock (manualGate)
            {
                if (ControlEngineDisposed) return;
                if (!manualModeEnabled)
                {
                    manualGeneration++;
                    return;
                }

                EndManualModeLocked();
                // Once manual mode has ended, the power state it tracked is marked unknown.
                manualPowerKnown = false;
            }
            // The log and the property notification run after the lock is released, so listeners
            // never run while manualGate is held.
            LoggingHelper.Log(
                "Manual Switch ended: the device's hardware limiter became active; nothing was sent",
                nameof(ControlEngine));
            NotifyPropertyChanged(ManualSwitchPropertyName);
        }
        // Is the hardware power limiter (AT+AUTO) on? Null when the query was not
        // written, the reply timed out, or the wait was cancelled.
        private async Task<bool?> ReadHardwareLimiterAutoAsync(BluetoothEngine connection, long link)
        {
            var query = new ZenbeTro.Engines.ManualSwitch.ManualSwitchCommand("AT+AUTO?");
            // RunContinuationsAsynchronously keeps TrySetResult, called from the event handler,
            // from running the awaiting code inline on the event's thread.
            var reply = new System.Threading.Tasks.TaskCompletionSource<bool>(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            void onAuto(string command, string data)
            {
                // Only an AUTO reply of 0 or 1 answers the query; other hardware-mode data is ignored.
                if (command == "AUTO" && data?.Trim() is "0" or "1") reply.TrySetResult(data.Trim() == "1");
            }
            // The handler is subscribed before the query is sent, so a fast reply is not missed.
            // It is removed in finally on every exit path.
            connection.HardwareModeDataReceived += onAuto;
            try
            {
                // No extra validity check and no claim callback are needed for a read-only query.
                await SendBoundAsync(connection, link, query, () => true, null);
                // An unclaimed query never went out, so no reply is awaited.
                if (!query.Claimed) return null;
                // WaitAsync throws TimeoutException after ReplyWindow and
                // OperationCanceledException when manualLifetime is cancelled, and both map to
                // null. For example, a reply of " 1 " yields true, while "2" is ignored and the
                // wait ends in a timeout.
                return await reply.Task.WaitAsync(
                    ZenbeTro.Engines.ManualSwitch.ManualSwitchTiming.ReplyWindow,
                    manualLifetime.Token);
            }
            catch (TimeoutException) { return null; }
            catch (OperationCanceledException) { return null; }
            finally { connection.HardwareModeDataReceived -= onAuto; }
        }

        // Bounded live PIO2 read: the pending reply is published under the manual gate
        // and cleared again, together with the handler, once the read ends.
        private async Task<int?> ReadLiveOutputAsync(BluetoothEngine connection, long link)
        {
            var query = new ZenbeTro.Engines.ManualSwitch.ManualSwitchCommand("AT+PIO2?");
            var reply = new System.Threading.Tasks.TaskCompletionSource<int>(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            // Any output state accepts the read. The first value wins, because TrySetResult
            // ignores any later ones.
            void onOutput(int output) => reply.TrySetResult(output);
            connection.OutputStateReceived += onOutput;
            lock (manualGate)
            {
                // Publishing the pending reply under manualGate makes it visible to other code
                // that reads pendingOutputReply under the same lock.
                pendingOutputReply = reply;
            }
            try
            {
                await SendBoundAsync(connection, link, query, () => true, null);
                if (!query.Claimed) return null;
                return await reply.Task.WaitAsync(
                    ZenbeTro.Engines.ManualSwitch.ManualSwitchTiming.ReplyWindow,
                    manualLifetime.Token);
            }
            catch (TimeoutException) { return null; }
            catch (OperationCanceledException) { return null; }
            finally
            {
                connection.OutputStateReceived -= onOutput;
                lock (manualGate)
                {
                    // The reference check means a newer read that has already replaced the field
                    // is not cleared by this older read's cleanup.
                    if (ReferenceEquals(pendingOutputReply, reply)) pendingOutputReply = null;
                }
            }
        }

        #region Data Passthrough

        // A new connection binds (or re-binds) the passthrough policy to the active
        // device and, when the stored mode is engaged on a PD-capable device, restores it.
        private void AttachPassthroughForConnectedDevice(long capabilities)
        {
            var settings = vars.settings;
            // Without settings or an active connection, nothing is attached.
            if (settings == null || ble == null) return;

            // The first capability delivery for the device may adopt a profile;
            // the stored capabilities are then updated once.
            var service = ble.ConnectedServiceUuid?.ToString();
            if (ZenbeTro.Settings.FirstDeviceProfileAdoption.ApplyCapabilities(
                    settings, capabilities, service))
            {
                settingsManager?.UpdateStoredCapabilities(
                    settings.DeviceAddress, capabilities, service);
            }

            // These values are captured inside the lock and used after it, so the restore send
            // runs outside passthroughGate.
            bool restoreOnConnect;
            long passthroughGeneration;
            lock (passthroughGate)
            {
                // The capability argument is the laptop passthrough gate, not the
                // HasPowerDeliveryCapability bit.
                var mode = ZenbeTro.Engines.Passthrough.PassthroughPolicy.FromStored(
                    settings.DataPassthroughMode);
                // Passthrough counts as capable only while connected, with a known service UUID,
                // and when the laptop gate accepts these capabilities.
                passthrough.Attach(
                    settings.DeviceAddress, ble.IsConnected && service is not null
                        && ZenbeTro.Engines.Passthrough.LaptopGate.HasPassthroughCapability(capabilities),
                    settings.HasPowerDeliveryCapability, mode,
                    settings.PassthroughZeroCurrentStrikes);
                // Restore only applies when the effective mode is engaged and the device is PD
                // capable.
                restoreOnConnect = passthrough.EngagedEffective && passthrough.PdCapable;
                passthroughGeneration = passthrough.Generation;
            }
            // This is fire-and-forget, and the result is discarded. SendGuardedAsync stops if the
            // generation moves before or during the write.
            if (restoreOnConnect)
            {
                // Guarded and bound to the generation the attach just published.
                _ = SendGuardedAsync(
                    new[] { "AT+VOLT5" },
                    passthroughGeneration,
                    "restore on connect");
            }
        }

        /// <summary>
        /// Detaches under passthroughGate, so it cannot interleave with Attach or with a mode
        /// commit that reads the policy.
        /// </summary>
        private void DetachPassthrough()
        {
            lock (passthroughGate)
            {
                passthrough.Detach();
            }
        }

        // Capture + snapshot as ONE atomic step under the passthrough gate, so the
        // snapshot and the binding the card holds always describe the same state.
        internal ZenbeTro.Engines.Passthrough.PassthroughCardBinding CapturePassthroughCard(
            out ZenbeTro.Engines.Passthrough.PassthroughCardSnapshot snapshot)
        {
            // IsRunning and the connection generation are read before the lock is taken, so only
            // the policy fields belong to the atomic step.
            var running = IsRunning;
            var connectionGeneration = ble?.ConnectionGeneration ?? 0;
            lock (passthroughGate)
            {
                snapshot = new ZenbeTro.Engines.Passthrough.PassthroughCardSnapshot(
                    running, passthrough.Capable, passthrough.Mode, passthrough.Latched);
                return new ZenbeTro.Engines.Passthrough.PassthroughCardBinding(
                    this, passthrough.Address, connectionGeneration,
                    passthrough.Generation, passthrough.Mode);
            }
        }

        // Current card state, read under the passthrough gate.
        internal ZenbeTro.Engines.Passthrough.PassthroughCardSnapshot GetPassthroughCardSnapshot()
        {
            // IsRunning is read outside the lock, and only the policy fields are read under
            // passthroughGate.
            var running = IsRunning;
            lock (passthroughGate)
            {
                return new ZenbeTro.Engines.Passthrough.PassthroughCardSnapshot(
                    running, passthrough.Capable, passthrough.Mode, passthrough.Latched);
            }
        }

        // Direct mode change, and the card tap that advances the mode from the one the
        // card rendered.
        internal Task<ZenbeTro.Engines.Passthrough.PassthroughChangeResult> SetDataPassthroughModeAsync(
            ZenbeTro.Engines.Passthrough.PassthroughMode requested)
            => CommitModeAsync(requested, card: null);

        /// <summary>
        /// The requested mode is derived from the mode the card rendered, not the current policy
        /// mode. CommitModeAsync then checks the captured binding against the live facts.
        /// </summary>
        internal Task<ZenbeTro.Engines.Passthrough.PassthroughChangeResult> CommitPassthroughCardTapAsync(
            ZenbeTro.Engines.Passthrough.PassthroughCardBinding captured)
            => CommitModeAsync(
                ZenbeTro.Engines.Passthrough.PassthroughCardRules.NextMode(captured.RenderedMode), captured);

        // Persists the requested mode and, unless Manual Switch holds the output, sends
        // the policy's commands bound to the current generation. A card tap is first
        // checked against the live facts. A pause write while charging is intentionally
        // paused schedules a verification; a change that wrote nothing is rolled back.
        private async Task<ZenbeTro.Engines.Passthrough.PassthroughChangeResult> CommitModeAsync(
            ZenbeTro.Engines.Passthrough.PassthroughMode requested,
            ZenbeTro.Engines.Passthrough.PassthroughCardBinding? card)
        {
            var settings = vars.settings;
            // On early exit, a card tap reports StaleTap and a direct change reports NotLinked.
            if (controlEngineDisposed || settings is null)
            {
                return card.HasValue
                    ? ZenbeTro.Engines.Passthrough.PassthroughChangeResult.StaleTap
                    : ZenbeTro.Engines.Passthrough.PassthroughChangeResult.NotLinked;
            }
            // The pause flag is read once, before the lock. The same value drives the command
            // choice and the verification decision.
            var chargingPaused = vars.chargingIntentionallyPaused;
            IReadOnlyList<string> commands = Array.Empty<string>();
            ZenbeTro.Engines.Passthrough.PassthroughPolicy.VerificationTicket? ticket = null;
            ZenbeTro.Engines.Passthrough.PassthroughMode previous =
                ZenbeTro.Engines.Passthrough.PassthroughMode.Off;
            bool manualHeld;
            bool bound = false;
            long generation = 0;
            long manualOwner = 0;
            lock (passthroughGate)
            {
                // manualGate is taken here while passthroughGate is held, so the lock order on
                // this path is passthroughGate, then manualGate.
                var manualActive = ManualModeEnabledNow();
                if (card.HasValue)
                {
                    var binding = card.Value;
                    var facts = new ZenbeTro.Engines.Passthrough.PassthroughCardLiveFacts(
                        SameEngine: ReferenceEquals(binding.Engine, this),
                        Disposed: controlEngineDisposed,
                        Connected: ble?.IsConnected == true,
                        LinkGeneration: ble?.ConnectionGeneration ?? 0,
                        SettingsAddress: settings.DeviceAddress,
                        PolicyAddress: passthrough.Address,
                        PolicyGeneration: passthrough.Generation,
                        PolicyMode: passthrough.Mode,
                        StoredMode: ZenbeTro.Engines.Passthrough.PassthroughPolicy.FromStored(settings.DataPassthroughMode),
                        ManualOn: manualActive);
                    // Only Stale and ManualSwitchOwnsOutput stop the tap. Any other decision
                    // continues to the commit below.
                    var decision = ZenbeTro.Engines.Passthrough.PassthroughCardTapRules.Decide(binding, facts);
                    if (decision == ZenbeTro.Engines.Passthrough.PassthroughTapDecision.Stale)
                    {
                        return ZenbeTro.Engines.Passthrough.PassthroughChangeResult.StaleTap;
                    }
                    if (decision == ZenbeTro.Engines.Passthrough.PassthroughTapDecision.ManualSwitchOwnsOutput)
                    {
                        return ZenbeTro.Engines.Passthrough.PassthroughChangeResult.ManualSwitchOwnsOutput;
                    }
                }
                else if (settings.DataPassthroughMode == (int)requested
                         && passthrough.Mode == requested)
                {
                    // A direct change is Unchanged only when both the stored mode and the policy
                    // mode already equal the request. Nothing is saved or sent in that case, and
                    // card taps skip this check.
                    return ZenbeTro.Engines.Passthrough.PassthroughChangeResult.Unchanged;
                }

                manualHeld = manualActive;
                previous = passthrough.Mode;
                // The stored mode is written even while Manual Switch holds the output. The policy
                // mode then stays behind, and ReconcileHeldPassthroughAsync later finds the
                // mismatch.
                settings.DataPassthroughMode = (int)requested;
                if (!manualHeld)
                {
                    // The generation and manual owner are captured right after ChangeMode, under
                    // the same lock. The later sends and verification are bound to exactly this
                    // state.
                    commands = passthrough.ChangeMode(requested, paused: chargingPaused);
                    generation = passthrough.Generation;
                    manualOwner = ManualSwitchState().Generation;
                    // The change counts as bound only while connected and while the settings
                    // address matches the address the policy was attached to.
                    bound = ble?.IsConnected == true
                            && settings.DeviceAddress == passthrough.Address;
                    // A verification ticket is taken only for a bound change, made while charging
                    // is intentionally paused, whose commands include "AT+PIO20".
                    if (bound && chargingPaused
                        && commands.Contains("AT+PIO20"))
                    {
                        ticket = passthrough.BeginPauseVerification(DateTime.UtcNow);
                    }
                }
            }
            // Saving, the announcement and logging run outside passthroughGate.
            settingsManager?.SaveSettingsIfStored(settings);
            vars.AnnounceSettingsUpdated(nameof(
                ZenbeTro.DeviceSettingsStructure.DataPassthroughMode));
            LoggingHelper.Log(
                manualHeld
                    ? $"Data passthrough set to {requested}; held while Manual Switch owns the output"
                    : $"Data passthrough set to {requested}; {commands.Count} command(s)",
                nameof(ControlEngine));
            if (manualHeld)
            {
                return ZenbeTro.Engines.Passthrough.PassthroughChangeResult.HeldByManualSwitch;
            }
            if (!bound)
            {
                // Persisted; applied when the device connects again.
                return ZenbeTro.Engines.Passthrough.PassthroughChangeResult.NotLinked;
            }
            // A change that produces no commands is reported as Applied without touching the
            // device.
            if (commands.Count == 0)
            {
                return ZenbeTro.Engines.Passthrough.PassthroughChangeResult.Applied;
            }
            var (written, uncertainOverrun) = await SendGuardedAsync(commands, generation, "mode change");
            if (written == commands.Count)
            {
                // Verification is scheduled only after every command was written. A null ticket
                // schedules nothing.
                ScheduleTrickleVerification(ticket, manualOwner);
                return ZenbeTro.Engines.Passthrough.PassthroughChangeResult.Applied;
            }
            bool generationMoved;
            lock (passthroughGate)
            {
                generationMoved = passthrough.Generation != generation;
            }
            // Rollback is tried only when nothing was written, the last outcome was known, and the
            // generation has not moved. For example, with two commands where the first is
            // NotWritten, written is 0 and a rollback is attempted. If the first is Written and
            // the second fails, written is 1 and the mode is kept.
            bool restored = written == 0 && !uncertainOverrun && !generationMoved
                            && RestorePassthroughMode(previous, generation);
            return ZenbeTro.Engines.Passthrough.PassthroughOutcomeRules.Outcome(
                written, commands.Count, generationMoved, restored, uncertainOverrun);
        }

        // Rollback for a zero-write failure: the setting returns only while the
        // captured generation still holds this device's link.
        private bool RestorePassthroughMode(
            ZenbeTro.Engines.Passthrough.PassthroughMode previous,
            long changeGeneration)
        {
            ZenbeTro.DeviceSettingsStructure rolledBack;
            lock (passthroughGate)
            {
                // A moved generation means a newer change or attach owns the state, so that state
                // is kept.
                if (passthrough.Generation != changeGeneration) return false;
                var settings = vars.settings;
                // A different device is now in the settings, so its stored mode is left alone.
                if (settings is null || settings.DeviceAddress != passthrough.Address) return false;
                passthrough.RevertMode(previous);
                settings.DataPassthroughMode = (int)previous;
                rolledBack = settings;
            }
            // Saving and announcing happen outside the lock, using the settings object that was
            // changed under it.
            settingsManager?.SaveSettingsIfStored(rolledBack);
            vars.AnnounceSettingsUpdated(nameof(
                ZenbeTro.DeviceSettingsStructure.DataPassthroughMode));
            LoggingHelper.Log(
                $"Data passthrough change rolled back to {previous}: no command reached the unit",
                nameof(ControlEngine));
            return true;
        }

        // Re-applies the stored mode when it differs from the policy's mode, e.g. after
        // a Manual Switch hold has ended.
        internal async Task ReconcileHeldPassthroughAsync()
        {
            var settings = vars.settings;
            if (controlEngineDisposed || settings is null) return;
            ZenbeTro.Engines.Passthrough.PassthroughMode mode;
            lock (passthroughGate)
            {
                mode = ZenbeTro.Engines.Passthrough.PassthroughPolicy.FromStored(
                    settings.DataPassthroughMode);
                if (mode == passthrough.Mode) return; // not held, or already reconciled
            }
            // The stored mode differs from the policy mode here, so CommitModeAsync's Unchanged
            // check normally passes. It reports HeldByManualSwitch if manual mode is still on, and
            // the result is discarded.
            await CommitModeAsync(mode, null);
        }

        // Reads the manual mode flag under the manual gate.
        private bool ManualModeEnabledNow()
        {
            lock (manualGate)
            {
                return manualModeEnabled;
            }
        }

        // Bound drain of an ordered frame list, revalidating link + PD capability +
        // manual-hold generation for each command. Returns how many frames were written,
        // plus whether the last outcome was unknown.
        private async Task<(int Written, bool UncertainOverrun)> SendGuardedAsync(
            IEnumerable<string> commands, long expectedGeneration, string origin)
        {
            // The connection is captured once and every command goes through it. Allowed still
            // checks whichever ble is current against the captured link.
            var connection = ble;
            if (connection is null) return (0, false);
            var link = connection.ConnectionGeneration;
            int written = 0;
            foreach (var command in commands)
            {
                // Allowed is checked before each command and is also passed as the claim guard. A
                // link change, manual mode turning on, or a generation change stops the drain even
                // between queueing and writing.
                bool Allowed() => ble is { } currentBle
                    && ZenbeTro.Engines.DeviceConnectionPolicy.MayTransmit(
                        link, currentBle.ConnectionGeneration, currentBle.IsConnected)
                    && !ManualSwitchState().ModeEnabled
                    && passthrough.Generation == expectedGeneration;
                // When a command is refused before sending, the count so far is returned with a
                // known outcome.
                if (!Allowed()) return (written, false);
                LoggingHelper.Log($"Passthrough {origin}: {command}", nameof(ControlEngine));
                var result = await ZenbeTro.Engines.ManualSwitch.BoundWriteAwaiter.SendAsync(
                    command,
                    (text, claim, outcome) => connection.SendString(text, defaultCancellationTokenSource.Token, "passthrough", claim, outcome),
                    Allowed,
                    ZenbeTro.Engines.ManualSwitch.ManualSwitchTiming.WriteWindow,
                    defaultCancellationTokenSource.Token,
                    ex => LoggingHelper.Log(
                        $"Passthrough {origin}: {command} send failed: {ex.Message}", nameof(ControlEngine)));
                if (result == ZenbeTro.Engines.ManualSwitch.ManualWriteResult.Written)
                {
                    written++;
                    continue;
                }
                // The drain stops at the first command that is not written, and the outcome is
                // uncertain only for Unknown. For example, with three commands where the second
                // returns Unknown, the result is (1, true).
                return (written, result == ZenbeTro.Engines.ManualSwitch.ManualWriteResult.Unknown);
            }
            // Every command was written, or the list was empty, which gives (0, false).
            return (written, false);
        }

        // Verifies a pause write 6 s later, unless the engine is shutting down first.
        private void ScheduleTrickleVerification(
            ZenbeTro.Engines.Passthrough.PassthroughPolicy.VerificationTicket? ticket,
            long owner)
        {
            // No ticket means no verification is needed.
            if (ticket is null) return;
            // The token is taken now, so cancelling defaultCancellationTokenSource during the 6 s
            // delay skips the verification.
            var cancel = defaultCancellationTokenSource.Token;
            _ = Task.Run(async () =>
            {
                try { await Task.Delay(TimeSpan.FromSeconds(6), cancel); }
                catch (OperationCanceledException) { return; }
                // This runs on the thread pool, and nothing awaits the task.
                await CompleteTrickleVerificationAsync(ticket, owner);
            });
        }
        #endregion

        private static readonly TimeSpan RecoveryMinInterval = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan Pdmo2CommandInterval = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Because it is static, this single tracker is shared by every ControlEngine instance.
        /// </summary>
        private static readonly ZenbeTro.Engines.ChargerStuckPrompt.Tracker chargerStuckTracker =
            new ZenbeTro.Engines.ChargerStuckPrompt.Tracker();
        private static readonly TimeSpan SleepPlanWriteTimeout = TimeSpan.FromSeconds(3);

        private readonly record struct LaptopPdCheck(DateTime StartedUtc, int SavedMode, bool HalfOnly);

        internal sealed partial record DiagnosticState(
            bool? HardwareLimiter,
            string DesiredPower,
            bool? Charging,
            bool? OutputOn,
            bool? PdSupply,
            string AppliedMode,
            bool BufferedPause,
            bool WaitingForPower,
            bool IntentionallyPaused,
            bool StoppedByPolicy,
            bool SchedulerActive,
            uint? Target,
            int? Base,
            int? TopUp);
    }
}
