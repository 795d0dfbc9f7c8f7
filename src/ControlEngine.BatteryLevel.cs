/*
 * Handles battery change events and finishes passthrough verifications for the charging
 * controller. The battery handler snapshots the charge percent, link, connection generation and
 * scheduler ticket, then awaits the silent-reconnect check and re-verifies every snapshot before
 * it picks the initial charge decision, a scheduler recheck or a charging action. The verification
 * method reads connection, power-line and wattage state under passthroughGate and hands them to
 * passthrough.Complete. It saves a changed strike count while still inside the lock, then logs,
 * announces and sends pause commands after leaving it. Both methods log exceptions instead of
 * letting them escape.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using ZenbeTro.Engines;
using ZenbeTro.Engines.Passthrough;
using static ZenbeTro.Engines.SchedulerOwnership;
using ZenbeTro.Helpers;
using ZenbeTro.Models;
using Newtonsoft.Json;

namespace ZenbeTro
{
    public partial class ControlEngine : IDisposable
    {
        /// <summary>
        /// Re-evaluates charging when the battery status or charge level changes.
        /// </summary>
        /// <remarks>
        /// The scheduler ticket is captured before the silent-reconnect gate. A late
        /// event from a superseded or replaced link, or one whose percent no longer
        /// matches the stored level, is skipped.
        /// </remarks>
        private async void BatteryManager_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // An async void handler has no Task to carry a failure back to the caller, so the
            // whole body is wrapped and exceptions are only logged.
            try
            {
                if (e.PropertyName == nameof(BatteryEngine.Status))
                {
                    RefreshChargingStatus();
                }

                if (e.PropertyName == nameof(BatteryEngine.chargeLevel))
                {
                    // The field is copied once so that later checks compare against this exact
                    // instance, and ReferenceEquals can tell whether the link was replaced during
                    // the await.
                    var ble = this.ble;
                    if (ControlEngineDisposed || ble == null)
                    {
                        LoggingHelper.Log("BatteryManager_PropertyChanged - Aborting: engine disposed or BLE is null");
                        return;
                    }

                    // Captured before the silent-reconnect gate.
                    if (!batteryEngine.TryGetCurrentPercent(out var percentAtEvent))
                    {
                        // Without a current percent there is nothing to compare later, so the
                        // event is dropped.
                        return;
                    }

                    // The generation and ticket are captured before the await and compared
                    // afterwards, so any change in between discards this event.
                    var connectionGeneration = ble.ConnectionGeneration;
                    ZenbeTro.Engines.SchedulerOwnership.Ticket? ownership;
                    // The ticket is read under stateLock, the same lock that guards
                    // schedulerTicket.
                    lock (stateLock)
                    {
                        ownership = schedulerTicket;
                    }
                    // For example, if the event saw 80% but the level reads 81% once the await
                    // returns, percentAtEvent != batteryNow and this stale event is skipped.
                    if (!await ble.IsSilentReconnectRunning()
                        && !ControlEngineDisposed && ReferenceEquals(this.ble, ble)
                        && connectionGeneration == ble.ConnectionGeneration
                        && batteryEngine.TryGetCurrentPercent(out var batteryNow)
                        && percentAtEvent == batteryNow)
                    {
                        LoggingHelper.Log($"Battery level changed: {percentAtEvent}%");
                        // This is false when there is no ticket or no scheduler engine. When it is
                        // true, the scheduler has already handled the new level, so no separate
                        // TakeChargeAction runs.
                        var sourceRevalidated = ownership.HasValue
                                                && (schedulerEngine?.RecheckAfterBatteryChange(
                                                    ownership.Value,
                                                    connectionGeneration,
                                                    percentAtEvent) ?? false);
                        // No await between these checks and the decision entry, so a
                        // disposal or connection replacement cannot slip in.
                        if (!ControlEngineDisposed && ReferenceEquals(this.ble, ble)
                            && connectionGeneration == ble.ConnectionGeneration
                            && batteryEngine.TryGetCurrentPercent(out var batteryThen)
                            && percentAtEvent == batteryThen)
                        {
                            // A pending initial decision wins over both the scheduler result and
                            // the trigger check.
                            if (isInitialChargeDecision)
                            {
                                await RunInitialChargeDecisionAsync("ControlEngine.BatteryManager_PropertyChanged");
                            }
                            else if (!sourceRevalidated && ShouldBatteryLevelChangeTrigerAction())
                            {
                                LoggingHelper.Log("Battery level change requires charging action evaluation");
                                await TakeChargeAction("ControlEngine.BatteryManager_PropertyChanged", false);
                            }
                            else
                            {
                                LoggingHelper.Log("Battery level change doesn't require a separate charging action");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logging is itself guarded so that a failing logger cannot throw out of the async
                // void method.
                try
                {
                    LoggingHelper.Log($"BatteryManager_PropertyChanged failed: {ex.Message}");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Completes a passthrough verification with the current connection, charger
        /// and wattage sample.
        /// </summary>
        /// <remarks>
        /// The sample is taken inside the passthrough gate. A changed strike count is
        /// saved only for the still-assigned device; a latched verdict sends the pause
        /// commands while charging is intentionally paused.
        /// </remarks>
        private async System.Threading.Tasks.Task CompleteTrickleVerificationAsync(PassthroughPolicy.VerificationTicket ticket,
                                                                                   long owner)
        {
            try
            {
                // The link is captured before the gate and reused after it, so the pause commands
                // go to the same instance that was sampled.
                var ble = this.ble;
                TrickleOutcome outcome;
                IReadOnlyList<string>? pausePayloads = null;
                lock (passthroughGate)
                {
                    // Without write permission for this owner, the method returns before sampling
                    // and changes nothing.
                    if (!AutomaticMayWrite(owner)) return;
                    var connection = !controlEngineDisposed && ble is { IsConnected: true };
                    var charging = batteryEngine is
                    {
                        PowerLineStatus: System.Windows.Forms.PowerLineStatus.Online
                    };
                    // DateTime.MinValue marks that no wattage sample exists yet and becomes null;
                    // otherwise the time is passed on in UTC.
                    var sampled = lastWattsUpdate == DateTime.MinValue
                        ? (DateTime?)null
                        : lastWattsUpdate.ToUniversalTime();
                    var sample = new PassthroughPolicy.TrickleSample(connection, charging, sampled, lastWatts);
                    outcome = passthrough.Complete(ticket, sample);
                    // A stale verdict leaves settings, announcements and commands untouched.
                    if (outcome.Verdict == TrickleVerdict.Stale) return;
                    var settings = vars.settings;
                    // Strikes are saved only while the settings still belong to the ticket's
                    // device address, so another device's settings are never overwritten.
                    if (outcome.Changed && settings != null && settings.DeviceAddress == ticket.Address)
                    {
                        settings.PassthroughZeroCurrentStrikes = outcome.Strikes;
                        settingsManager?.SaveSettingsIfStored(settings);
                    }
                    if (outcome.Verdict == TrickleVerdict.Latched)
                    {
                        // The payloads are collected inside the lock but sent outside it, because
                        // C# does not allow await inside a lock block.
                        pausePayloads = passthrough.PauseCommands();
                    }
                }

                LoggingHelper.Log(
                    $"Passthrough verification: {outcome.Verdict} (strikes {outcome.Strikes})",
                    nameof(ControlEngine));
                // The announcement runs outside passthroughGate, after the state it reports has
                // already been updated.
                if (outcome.Changed) vars.AnnounceSettingsUpdated(nameof(DeviceSettingsStructure.DataPassthroughMode));
                // The pause commands are sent only if charging is intentionally paused when this
                // line runs, not when the verdict was reached.
                if (pausePayloads != null
                    && ble != null
                    && vars.chargingIntentionallyPaused)
                {
                    foreach (var payload in pausePayloads)
                    {
                        // The first failed send ends the loop, so the remaining payloads are not
                        // sent.
                        if (!await SendOwnedAsync(ble, payload, defaultCancellationTokenSource.Token, owner)) break;
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Passthrough verification failed: {ex.Message}", nameof(ControlEngine));
            }
        }
    }
}
