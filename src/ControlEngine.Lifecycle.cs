/*
 * Connects a ControlEngine to its battery, scheduler, BLE, charging-meter, energy and system sleep
 * event sources, and tears that down again. SubscribeEvents attaches the handlers. Dispose marks
 * the engine disposed, hands back the scheduler ticket, cancels the shared and per-operation
 * cancellation token sources and stops the zero-power timer. Then, under stateLock, it detaches
 * the battery, BLE, scheduler, meter and sleep handlers and clears the link, active device and
 * scheduler reference. Cancellation token sources are guarded by ctsLock and other shared state by
 * stateLock. CancelAndCleanupRampUpOperations drops the current ramp-up and resets its flags and
 * restart counter.
 */
using System;
using System.ComponentModel;
using System.Threading;
using ZenbeTro.Engines;
using ZenbeTro.Helpers;

namespace ZenbeTro
{
    public partial class ControlEngine : IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills propertyName with the calling member's name when no argument is
        /// given, so a property setter can call NotifyPropertyChanged() with no arguments.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            // The null-conditional invoke reads the delegate once, so a handler removed between
            // the check and the call does not cause a null call.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Meant to run once per engine: += adds duplicates, so a second call would make every
        /// event reach its handler twice, while Dispose removes each handler only once.
        /// </summary>
        private void SubscribeEvents()
        {
            // Subscribe to events that are always needed
            // Disposal handlers are in Dispose()
            batteryEngine.OnPowerStatusChanged += BatteryManager_OnPowerStatusChanged;
            batteryEngine.PropertyChanged += BatteryManager_PropertyChanged;
            _systemEventsService.EnterSleep += SystemEventsService_EnterSleep;
            _systemEventsService.ExitSleep += SystemEventsService_ExitSleep;
            
            schedulerEngine.OnSchedulerTriggered += OnScheduledCharge;
            schedulerEngine.OnSchedulerStopped += OnSchedulerStopped;
            schedulerEngine.OnNextScheduleUpdated += OnNextScheduleUpdated;
            schedulerEngine.OnSchedulerTimerFinished += OnSchedulerTimerFinished;

            ble.StatMessageReceived += Ble_StatMessageReceived;
            ble.OutputStateReceived += OnOutputStateReceived;
            ble.TimerOnReceived += OnTimerOnReceived;
            ble.TimerModeReceived += OnTimerModeReceived;
            ble.HardwareVersionReceived += OnHardwareVersionReceived;
            ble.FirmmwareVersionReceived += OnFirmwareVersionReceived;
            ble.ChargedAmountReceived += OnChargedAmountReceived;
            ble.CapabilitiesReceived += OnCapabilitiesReceived;
            ble.PdSupplyStatusReceived += OnPdSupplyStatusReceived;
            ble.PdmoStateReceived += OnPdmoStateReceived;
            ble.ChargerStuckReported += OnChargerStuckReported;
            ble.HardwareModeDataReceived += OnHardwareModeDataReceived;
            ble.OnSysanixConnectionChanged += Ble_OnSysanixConnectionChanged;
            
            batteryChargingMeter.ChargingAmountTestFinished += ChargedAmount_ChargingAmountTestFinished;
            _energyService.ValuesChanged += OnEnergyValuesChanged;
        }

        /// <summary>
        /// Both accessors take stateLock. The reconnection loop and the reconnect handler poll this
        /// so they stop work after Dispose.
        /// </summary>
        public bool ControlEngineDisposed { get { lock (stateLock) { return controlEngineDisposed; } } set { lock (stateLock) { controlEngineDisposed = value; } } }

        /// <summary>
        /// StopExternalPowerRecording runs before the disposed check, so it runs on every call,
        /// even a repeated one. Everything after the check runs only on the first call.
        /// </summary>
        public void Dispose()
        {
            StopExternalPowerRecording();

            // Set disposed flag first to prevent new operations
            if (controlEngineDisposed)
                return;
            // Setting the flag before any teardown makes a second Dispose return at the check
            // above, and lets ControlEngineDisposed readers stop starting new work.
            controlEngineDisposed = true;

            initialDecisionGate.Dispose();
            schedulerHandoffGate.Dispose();
            // The ticket is read and cleared under stateLock so only one caller can hold it.
            // ReleaseOwnership is then called outside the lock, and only when a ticket was held.
            SchedulerOwnership.Ticket? heldSchedulerTicket;
            lock (stateLock)
            {
                heldSchedulerTicket = schedulerTicket;
                schedulerTicket = null;
            }
            if (heldSchedulerTicket is { } ticket)
            {
                schedulerEngine?.ReleaseOwnership(ticket);
            }
            ResetManualSwitchForTeardown();
            DetachPassthrough();

            // Cancel main operations
            lock (ctsLock)
            {
                // Cancelling the shared token ends the reconnection loop's delays and any send or
                // silent reconnect that was given this token. This source is cancelled here, not
                // disposed.
                defaultCancellationTokenSource.Cancel();
            }

            // Cancel individual operation CTS
            CancelAndDisposeCancellationTokenSource(ref takeChargeActionStrategyCancellationTokenSource);
            // Each per-operation source is cancelled, disposed and set to null through its ref. A
            // later cancel of the same field finds null and does nothing.
            CancelAndDisposeCancellationTokenSource(ref checkChargeActionCancellationTokenSource);
            CancelAndDisposeCancellationTokenSource(ref powerStatusChangeCancellationTokenSource);
            CancelAndDisposeCancellationTokenSource(ref pdmoTransitionCancellationTokenSource);
            CancelAndDisposeCancellationTokenSource(ref pio20CheckerCts);
            CancelAndDisposeCancellationTokenSource(ref pio21CheckerCts);
            CancelAndDisposeCancellationTokenSource(ref pdmo1CheckerCts);
            CancelAndDisposeCancellationTokenSource(ref pdmo2CheckerCts);

            // Dispose zero-power monitoring timer outside lock
            try
            {
                // The timer is stopped before it is disposed and then set to null. The empty catch
                // lets teardown go on if either call throws.
                zeroPowerMonitorTimer?.Stop();
                zeroPowerMonitorTimer?.Dispose();
                zeroPowerMonitorTimer = null;
            }
            catch
            {
                // Ignore timer disposal errors
            }

            // Handler removal and the clearing of ble, ActiveDevice and schedulerEngine all happen
            // inside one stateLock block, so code taking the same lock sees either the whole
            // engine or the torn-down one.
            lock (stateLock)
            {
                // Cleanup battery engine
                if (batteryChargingMeter != null)
                {
                    // Destroy runs while the handler is still attached, so a
                    // ChargingAmountTestFinished raised during Destroy still reaches this engine.
                    batteryChargingMeter.Destroy();
                    batteryChargingMeter.ChargingAmountTestFinished -= ChargedAmount_ChargingAmountTestFinished;
                }
                if (ble != null)
                {
                    // Cancels any silent reconnect on the link before its handlers are removed and
                    // ble is set to null below.
                    ble.CancelSilentReconnect();
                    ble.OnSysanixConnectionChanged -= Ble_OnSysanixConnectionChanged;
                    ble.StatMessageReceived -= Ble_StatMessageReceived;
                    ble.OutputStateReceived -= OnOutputStateReceived;
                    ble.TimerOnReceived -= OnTimerOnReceived;
                    ble.TimerModeReceived -= OnTimerModeReceived;
                    ble.HardwareVersionReceived -= OnHardwareVersionReceived;
                    ble.FirmmwareVersionReceived -= OnFirmwareVersionReceived;
                    ble.ChargedAmountReceived -= OnChargedAmountReceived;
                    ble.CapabilitiesReceived -= OnCapabilitiesReceived;
                    ble.PdSupplyStatusReceived -= OnPdSupplyStatusReceived;
                    ble.PdmoStateReceived -= OnPdmoStateReceived;
                    ble.ChargerStuckReported -= OnChargerStuckReported;
                    ble.HardwareModeDataReceived -= OnHardwareModeDataReceived;
                }

                if (batteryEngine != null)
                {
                    batteryEngine.OnPowerStatusChanged -= BatteryManager_OnPowerStatusChanged;
                    batteryEngine.PropertyChanged -= BatteryManager_PropertyChanged;
                }

                if (schedulerEngine != null)
                {
                    schedulerEngine.OnSchedulerTriggered -= OnScheduledCharge;
                    schedulerEngine.OnSchedulerStopped -= OnSchedulerStopped;
                    schedulerEngine.OnNextScheduleUpdated -= OnNextScheduleUpdated;
                    schedulerEngine.OnSchedulerTimerFinished -= OnSchedulerTimerFinished;
                    // Once this is null, later ?. calls on schedulerEngine do nothing.
                    schedulerEngine = null;
                }

                if (currentPowerRampUp != null)
                {
                    // Disposed and set to null so a later ramp-up check finds no instance.
                    currentPowerRampUp.Dispose();
                    currentPowerRampUp = null;
                }

                _systemEventsService.EnterSleep -= SystemEventsService_EnterSleep;
                _systemEventsService.ExitSleep -= SystemEventsService_ExitSleep;

                // These shared flags are reset so nothing reads this engine as active or charging
                // as paused after teardown.
                vars.isControlEngineActive = false;
                vars.chargingIntentionallyPaused = false; // Clear pause state on disconnect
                ActiveDevice = null;
                ble = null;
                // Resets the scheduler status handler. Then, as the last step and still under
                // stateLock, the system is allowed to sleep again.
                _schedulerStatusMessageHandler?.Reset();

                // Restore Windows event-driven sleep prevention
                SleepPreventer.AllowSleep();
            }
        }

        /// <summary>
        /// Takes the field by ref so the caller's own field is set to null, not a copy. ctsLock
        /// serialises this with other code using these sources. A null field does nothing, so
        /// repeated calls do nothing.
        /// </summary>
        private void CancelAndDisposeCancellationTokenSource(ref CancellationTokenSource cts)
        {
            lock (ctsLock)
            {
                if (cts != null)
                {
                    cts.Cancel();
                    cts.Dispose();
                    cts = null; // Explicitly set to null after disposal
                }
            }
        }

        /// <summary>
        /// Disposes without cancelling, so work still holding a token from this source is not
        /// signalled.
        /// </summary>
        private void DisposeCancellationTokenSource(ref CancellationTokenSource cts)
        {
            lock (ctsLock)
            {
                if (cts != null)
                {
                    cts.Dispose();
                    cts = null; // Explicitly set to null after disposal
                }
            }
        }

        /// <summary>
        /// Cancels all active PowerRampUp operations and disposes of the instance
        /// Called during zero power detection recovery to prevent ConcurrentOperationException
        /// </summary>
        private void CancelAndCleanupRampUpOperations()
        {
            LoggingHelper.Log("Cancelling and cleaning up all ramp-up operations", nameof(CancelAndCleanupRampUpOperations));

            try
            {
                // Cancel and dispose PowerRampUp instance
                if (currentPowerRampUp != null)
                {
                    try
                    {
                        // Cancel has its own try so that a throwing Cancel still lets Dispose run
                        // below.
                        currentPowerRampUp.Cancel();
                    }
                    catch
                    {
                        // Ignore exceptions during cancellation (already disposed, etc.)
                    }
                    // If Dispose throws, the outer catch logs it, and currentPowerRampUp keeps its
                    // old value because the null assignment is skipped.
                    currentPowerRampUp.Dispose();
                    currentPowerRampUp = null;
                    LoggingHelper.Log("PowerRampUp instance cancelled and disposed", nameof(CancelAndCleanupRampUpOperations));
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Error disposing PowerRampUp: {ex.Message}", nameof(CancelAndCleanupRampUpOperations));
            }

            // Reset operation flags
            pdmo2FlowInProgress = false;
            // These resets sit outside the try, so the flags and the restart counter clear even
            // when disposal failed.
            halfPowerModeActive = false;

            // Reset zero-power restart counter for next attempt
            zeroPowerRampRestartCount = 0;
        }
    }
}
