// From another version of the program: these seven methods have no caller and use types that
// exist nowhere (PowerModeTransition, ManualSwitchHalfPowerCommands, ATCommands, ChargingMode, ...).
// They were moved here out of ControlEngine.BoundPowerModeWrite.cs; src/ZenbeTro.csproj keeps this file out of the build.
using ZenbeTro.Engines;
using ZenbeTro.Engines.ManualSwitch;
using ZenbeTro.Engines.Passthrough;
using ZenbeTro.Helpers;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ZenbeTro
{
    public partial class ControlEngine : IDisposable
    {
        /// <summary>
        /// Always returns false, so the caller never treats the mode change as consumed. The prompt
        /// is only a side effect, and a Yes only queues the cancellation without waiting for it.
        /// </summary>
        private bool ShouldCancelScheduler()
        {
            if (!halfPowerModeActive &&
                schedulerActive &&
                !FleetStopActive &&
                !IsPowerModeChangeDeferred &&
                loadingComplete &&
                !ControlEngineDisposed &&
                ble is { IsConnected: true })
            {
                // No prompt is shown while charging is intentionally paused or while another
                // component owns the scheduler.
                var canQueueCancellation =
                    !vars.chargingIntentionallyPaused &&
                    App.SchedulerOwnership.IsIdle;

                if (!canQueueCancellation)
                {
                    return false;
                }

                // The default is No, so if the dialog throws, the scheduler is left running.
                var result = MessageBoxResult.No;
                try
                {
                    Window? owner = null;
                    try { owner = Application.Current?.MainWindow; }
                    catch (Exception ex) { LoggingHelper.Log("Error reading MainWindow for scheduler-cancel prompt: " + ex.Message); }
                    if (owner != null)
                    {
                        // The window is restored and activated first so the modal prompt is not
                        // hidden behind a minimized or hidden owner.
                        try { if (!owner.IsVisible) owner.Show(); if (owner.WindowState == WindowState.Minimized) owner.WindowState = WindowState.Normal; owner.Activate(); }
                        catch (Exception ex) { LoggingHelper.Log("Error activating MainWindow before scheduler-cancel prompt: " + ex.Message); }
                    }
                    result = owner != null
                        ? MessageBox.Show(owner, "The charging scheduler is active. Do you want to cancel?", "Cancel charging scheduler", MessageBoxButton.YesNo)
                        : MessageBox.Show("The charging scheduler is active. Do you want to cancel?", "Cancel charging scheduler", MessageBoxButton.YesNo);
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log("Error showing scheduler-cancel prompt: " + ex.Message);
                }
                if (result == MessageBoxResult.Yes)
                {
                    // The on-override is set and the off-override cleared together, so the two
                    // overrides never both hold for the cancellation.
                    vars.schedulerOnOverride = true;
                    vars.schedulerOffOverride = false;
                    _ = CancelSchedulerOnDisconnectAsync();
                    if (ChargingMode != null)
                        ChargingMode.ScheduleActive = false;
                }
            }
            return false;
        }

        private async Task<bool> SendManualSwitchHalfPowerWriteAsync(
            DeviceSettingsStructure settings,
            ulong address,
            long generation,
            bool enabled,
            long owner)
        {
            // The link is captured once, so all commands are bound to this instance even if ble is
            // reassigned while the method awaits.
            var connection = ble;

            // Writes are blocked unless nothing defers them, manual mode is off, no hardware
            // limiter or firmware update is active, and the last desired state is Charging. A
            // missing limiter report counts as inactive.
            bool WriteBlocked()
            {
                if (!IsPowerModeChangeDeferred && !FleetStopActive)
                {
                    if (!ManualSwitchState().ModeEnabled)
                    {
                        if (!HardwareLimiterActiveReport.GetValueOrDefault() &&
                            !ZenbeTro.Services.Firmware.FirmwareUpdateGate.IsUpdating &&
                            !ZenbeTro.Dialogs.FirmwareUpdateWindow.UpdateRunning)
                        {
                            return !(lastDesiredChargingState == PowerState.Charging);
                        }
                    }
                }
                return true;
            }

            var change = enabled
                ? ManualSwitchHalfPowerCommands.EnterCommands(connection)
                : ManualSwitchHalfPowerCommands.ExitCommands(connection);

            // This is re-evaluated before every command, so replacing the settings object,
            // flipping HalfPowerModeOnly, or changing the target mode cancels the remaining
            // writes.
            bool RequestStillApplies() =>
                !WriteBlocked() &&
                ReferenceEquals(vars.settings, settings) &&
                settings.HalfPowerModeOnly == enabled &&
                settings.PowerDeliveryMode == change.PowerDeliveryMode;

            if (ControlEngineDisposed || !RequestStillApplies())
            {
                return false;
            }

            return await SendManualSwitchWriteAsync(
                settings,
                address,
                generation,
                change.PowerDeliveryMode,
                connection,
                change.PowerDeliveryCommand,
                change.ExtendedPowerCommand,
                owner,
                RequestStillApplies);
        }

        /// <summary>
        /// Sends one power-delivery change through PowerModeTransition, where every command is
        /// re-checked against the link, settings and manual-switch state captured at the start. A
        /// false result means nothing was written or the link moved on mid-write.
        /// </summary>
        private async Task<bool> SendManualSwitchWriteAsync(
            DeviceSettingsStructure settings,
            ulong address,
            long generation,
            int? desiredMode,
            BluetoothEngine connection,
            string powerDeliveryCommand,
            string? extendedPowerCommand,
            long owner,
            Func<bool> requestStillApplies)
        {
            // The manual-switch generation is captured once here so that a toggle of manual mode
            // during the transition makes ConnectionIsCurrent fail for every later command.
            var manualAtStart = ManualSwitchState();
            bool ConnectionIsCurrent()
            {
                var current = ManualSwitchState();
                // This checks both the engine's own ble and the App-wide BluetoothEngine, so a
                // reconnect that swaps either instance stops the write. An address of 0 never
                // counts as current.
                return !controlEngineDisposed &&
                    ReferenceEquals(App.ControlEngine, this) &&
                    ReferenceEquals(this.ble, connection) &&
                    ReferenceEquals(App.BluetoothEngine, connection) &&
                    ReferenceEquals(vars.settings, settings) &&
                    settings is not null &&
                    settings.DeviceAddress == address &&
                    settings.PowerDeliveryMode == desiredMode &&
                    address != 0 &&
                    connection is not null &&
                    connection.IsCurrentLink(address, generation) &&
                    !connection.Disconnecting &&
                    !current.ModeEnabled &&
                    current.Generation == manualAtStart.Generation &&
                    !ZenbeTro.Services.Firmware.FirmwareUpdateGate.IsUpdating &&
                    !ZenbeTro.Dialogs.FirmwareUpdateWindow.UpdateRunning &&
                    (requestStillApplies?.Invoke() ?? true);
            }
            async Task<bool> SendCommandAsync(string command)
            {
                // AT+PDMO2 is held back while charging is intentionally paused, and other commands
                // in the same transition may still go out.
                bool MayTransmit() =>
                    ConnectionIsCurrent() &&
                    (command != "AT+PDMO2" || !vars.chargingIntentionallyPaused);

                if (!MayTransmit())
                    return false;
                // A write counts only if it reports Written and the link is still current
                // afterwards, so a reply that lands after a reconnect is treated as failure.
                return await BoundWriteAwaiter.SendAsync(
                    command,
                    (text, mayTransmit, onOutcome) => connection!.SendString(
                        text,
                        CancellationToken.None,
                        "ControlEngine",
                        mayTransmit,
                        onOutcome),
                    MayTransmit,
                    ManualSwitchTiming.WriteWindow,
                    CancellationToken.None,
                    exception => LoggingHelper.Log(
                        "Hardware limiter exit write failed: " + exception.Message)) == ManualWriteResult.Written &&
                    ConnectionIsCurrent();
            }
            try
            {
                return await PowerModeTransition.SwitchAsync(
                    new PowerModeTransition(
                        this,
                        PowerModeTarget.From(this, connection),
                        powerDeliveryCommand,
                        ManualSwitchHalfPowerCommands.LaptopCommand,
                        extendedPowerCommand),
                    SendCommandAsync,
                    owner);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Hardware limiter write failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns true for a reply of "1", false for "0", and null when no valid reply arrives
        /// within 750 ms. Replies with any other text are ignored rather than ending the wait.
        /// </summary>
        private async Task<bool?> ReadManualSwitchModeAsync(BluetoothEngine connection)
        {
            var query = new ManualSwitchCommand("AUTO");
            var reply = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            long link = 0;

            void Received(string command, string data)
            {
                if (command != "AUTO")
                    return;

                var value = data?.Trim();
                if (value != "0" && value != "1")
                    return;

                // A reply counts only if this query claimed it and it came on the same connection
                // generation while still connected.
                if (ManualSwitchLinkLoss.ReplyCounts(
                    query.Claimed,
                    link,
                    connection.ConnectionGeneration,
                    connection.IsConnected))
                {
                    reply.TrySetResult(value == "1");
                }
            }

            await query.BeginAsync(() =>
            {
                // The handler is attached and the generation recorded before the query is sent, so
                // a fast reply is neither missed nor compared against a stale generation.
                connection.ATGRLReceived += Received;
                link = connection.ConnectionGeneration;
                connection.SendString("AT+AUTO?");
                return Task.CompletedTask;
            });
            try { return await reply.Task.WaitAsync(TimeSpan.FromMilliseconds(750)); }
            catch (TimeoutException) { return null; }
            finally { connection.ATGRLReceived -= Received; }
        }

        /// <summary>
        /// Works like the AUTO read but for PDMO state replies. Null means the 750 ms timeout
        /// passed.
        /// </summary>
        private async Task<int?> ReadCurrentPowerDeliveryModeAsync(BluetoothEngine connection)
        {
            var query = new ManualSwitchCommand("HALFPOWER");
            var reply = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            long link = 0;

            void Received(int state)
            {
                if (ManualSwitchLinkLoss.ReplyCounts(
                    query.Claimed,
                    link,
                    connection.ConnectionGeneration,
                    connection.IsConnected))
                {
                    reply.TrySetResult(state);
                }
            }

            await query.BeginAsync(() =>
            {
                connection.PdmoStateReceived += Received;
                link = connection.ConnectionGeneration;
                connection.SendString("AT+PDMO?");
                return Task.CompletedTask;
            });
            try { return await reply.Task.WaitAsync(TimeSpan.FromMilliseconds(750)); }
            catch (TimeoutException) { return null; }
            finally { connection.PdmoStateReceived -= Received; }
        }

        private async Task SendPassthroughCommandAsync(string text, string origin)
        {
            var connection = ble;
            if (connection is not { IsConnected: true })
                return;

            // The passthrough generation and link are captured once. Any later passthrough command
            // bumping the generation, or a reconnect, silences this one before transmit.
            long expectedGeneration;
            lock (passthroughGate)
            {
                expectedGeneration = passthrough.Generation;
            }
            var link = connection.ConnectionGeneration;

            bool CanTransmit()
            {
                lock (passthroughGate)
                {
                    return passthrough.Generation == expectedGeneration &&
                        !controlEngineDisposed &&
                        DeviceConnectionPolicy.MayTransmit(
                            link,
                            connection.ConnectionGeneration,
                            connection.IsConnected);
                }
            }

            var command = text;
            await BoundWriteAwaiter.SendAsync(
                command,
                (message, mayTransmit, onOutcome) => connection.SendString(
                    message,
                    defaultCancellationTokenSource.Token,
                    origin,
                    mayTransmit,
                    onOutcome),
                CanTransmit,
                ManualSwitchTiming.WriteWindow,
                defaultCancellationTokenSource.Token,
                ex => LoggingHelper.Log($"Passthrough {origin} failed on {command}: {ex.Message}", "ControlEngine"));
        }

        /// <summary>
        /// Returns false only when the first write succeeded but the preference no longer matched
        /// after the settle delay. A write that never happened still returns true.
        /// </summary>
        private async Task<bool> SendDirectFullPowerPreferenceAsync(
            PowerModeTarget bound,
            long owner,
            CancellationToken token,
            LaptopPdCheck check,
            string command)
        {
            var connection = bound.Connection;

            bool ConfirmDirectFullPowerPreference()
            {
                if (!token.IsCancellationRequested &&
                    (connection?.IsLaptopService ?? false) &&
                    AutomaticMayWrite(owner) &&
                    PowerModeHandoffRules.MayWrite(bound, LivePowerModeLink()) &&
                    lastDesiredChargingState == PowerState.Charging &&
                    !IsPowerModeChangeDeferred &&
                    !FleetStopActive &&
                    !ZenbeTro.Services.Firmware.FirmwareUpdateGate.IsUpdating &&
                    !ZenbeTro.Dialogs.FirmwareUpdateWindow.UpdateRunning)
                {
                    return HasMatchingPowerPreference(check);
                }
                return false;
            }

            async Task<bool> SendAsync(string text)
            {
                return await SendBoundPowerModeAsync(
                    connection!,
                    text,
                    token,
                    bound,
                    owner,
                    ConfirmDirectFullPowerPreference) == ManualWriteResult.Written;
            }

            if (await SendAsync(command))
            {
                // The 500 ms pause lets the device apply the mode before the preference is
                // re-confirmed. Cancelling the token throws here instead of returning.
                await Task.Delay(500, token);
                if (!ConfirmDirectFullPowerPreference())
                {
                    return false;
                }
                // Local state is set to full power (PDMO 2) only after confirmation, and before
                // the status query that reads it back.
                halfPowerModeActive = false;
                currentPdmoState = 2;
                await SendAsync(ATCommands.WarlockPowerStateStatusQuery);
            }

            return true;
        }
    }
}
