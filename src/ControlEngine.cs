/*
 * Coordinates one connected device over a Bluetooth link and holds the shared state for automatic
 * charging control, manual switch ownership, passthrough, power-mode changes and external power
 * recording. Automatic writes first capture the manual switch generation with
 * CaptureAutomaticOwnership and pass it as the owner to SendOwnedAsync. That method checks
 * AutomaticMayWrite before sending, then checks it again together with the connection generation
 * in a callback that runs just before transmit, so a write decided on an older link or before the
 * user took manual control is dropped. Passthrough pause and resume, power-mode steps and
 * RunPendingResumeAsync are built on that path. The constructor only wires dependencies, Start
 * then runs the initial charge decision, and sleep entry sends its final commands before
 * disconnecting.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ZenbeTro.Services;
using ZenbeTro.Settings;
using static ZenbeTro.Settings.Structures.SettingsManager;
using ZenbeTro.Engines;
using System.Timers;
using Newtonsoft.Json;

namespace ZenbeTro
{
    public partial class ControlEngine : IDisposable
    {
        private BatteryEngine batteryEngine;
        private BluetoothEngine ble;
        private readonly ISystemEventsService _systemEventsService;
        private MyScanResult ActiveDevice;
        private PowerState expectedPowerState;
        private SchedulerEngine schedulerEngine;
        private Settings.Structures.SettingsManager settingsManager;
        private readonly IDeviceScannerStatusHandler _deviceScannerStatusHandler;
        private readonly IEnergyService _energyService;
        private readonly ISchedulerStatusMessageHandler _schedulerStatusMessageHandler;

        private bool controlEngineDisposed = false;
        private bool WaitingForPowerStateConfirmation = false;
        private VariablesSingleton vars = VariablesSingleton.Instance;
        /// <summary>
        /// Defaults to Discharging. On sleep entry this value picks between the AT+BEFC0 path with
        /// a sleep charge plan and the AT+BEFC1 path that arms the charging failsafe.
        /// </summary>
        private PowerState lastDesiredChargingState = PowerState.Discharging;
        private CancellationTokenSource takeChargeActionStrategyCancellationTokenSource;
        private CancellationTokenSource checkChargeActionCancellationTokenSource;
        private CancellationTokenSource powerStatusChangeCancellationTokenSource;
        /// <summary>
        /// Never replaced, so its token stays valid for the whole engine lifetime; sleep entry uses
        /// it to arm the failsafe.
        /// </summary>
        private readonly CancellationTokenSource defaultCancellationTokenSource = new CancellationTokenSource();
        private readonly object ctsLock = new object();
        /// <summary>
        /// Guards pendingLimitCut, the fleet-stop flags cleared in TrackLimitCut, and the disposed
        /// check plus schedulerTicket store in BeginSchedulerAfterHandoff.
        /// </summary>
        private readonly object stateLock = new object();
        private readonly PendingPowerModeSlot pendingPowerMode = new PendingPowerModeSlot();
        private DateTime lastPowerModeCommandTime = DateTime.MinValue;
        private readonly ChargingFailsafe chargingFailsafe = new ChargingFailsafe();
        private Engines.Battery.BatteryChargingMeter batteryChargingMeter;
        private DateTime lastWattsUpdate = DateTime.MinValue;
        private DateTime lastRecoveryRun = DateTime.MinValue;
        private DateTime lastPdmo2Command = DateTime.MinValue;
        /// <summary>
        /// Set back to true on every Start while connected, so each start counts as a first
        /// decision.
        /// </summary>
        private bool isInitialChargeDecision = true;
        /// <summary>
        /// Start calls MarkStarted on both its branches, and HydrateDeviceProfile calls
        /// MarkHydrated with the expected address only on a Ready verdict.
        /// </summary>
        private readonly ControlEngineInitialDecisionGate initialDecisionGate = new ControlEngineInitialDecisionGate();
        private readonly ControlEngineSchedulerHandoffGate schedulerHandoffGate = new ControlEngineSchedulerHandoffGate();
        private readonly SemaphoreSlim hardwareLimiterExitGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The external recording members below take this lock, so starting, stopping, pausing and
        /// the status reads never overlap.
        /// </summary>
        private readonly object externalRecordingGate = new object();
        private readonly object manualGate = new object();
        private readonly SemaphoreSlim manualOperationGate = new SemaphoreSlim(1, 1);
        private readonly CancellationTokenSource manualLifetime = new CancellationTokenSource();
        private readonly Engines.Passthrough.PassthroughPolicy passthrough = new Engines.Passthrough.PassthroughPolicy();
        private readonly object passthroughGate = new object();
        /// <summary>
        /// Backing field: the property below raises "PowerMode" only when the value actually
        /// changes, and assigning the same value is silent.
        /// </summary>
        private PowerMode? lastAppliedPowerModeValue = null;
        // The Control page refreshes its power mode text on "PowerMode" and "HalfPowerModeActive".
        private PowerMode? lastAppliedPowerMode
        {
            get => lastAppliedPowerModeValue;
            set { if (lastAppliedPowerModeValue == value) return; lastAppliedPowerModeValue = value; NotifyPropertyChanged("PowerMode"); }
        }
        private bool isPdSupplyAvailable = false;
        private long? pdSupplyReportGeneration = null;
        private bool halfPowerModeActiveValue = false;
        /// <summary>
        /// Only confirmed AT+HALF0 or AT+HALF1 writes in RunPendingResumeAsync change this; the
        /// setter notifies "HalfPowerModeActive" only on a real change.
        /// </summary>
        private bool halfPowerModeActive
        {
            get => halfPowerModeActiveValue;
            set { if (halfPowerModeActiveValue == value) return; halfPowerModeActiveValue = value; NotifyPropertyChanged("HalfPowerModeActive"); }
        }
        private bool isPdSwitchGracePeriodActive = false;
        private bool wasPausedWithPDMO1 = false;
        /// <summary>
        /// Set to 2 only after an AT+PDMO2 step reports sent, either in SendPdmo2WithRateLimit or
        /// in the resume writer.
        /// </summary>
        private int? currentPdmoState = null;
        private bool? outputOn = null;
        private long? outputReportGeneration = null;
        private long? lowPowerReportGeneration = null;
        /// <summary>
        /// Written by TrackLimitCut as the link generation plus an expiry of now plus the manual
        /// switch write window. Cleared when the AT+PIO20 outcome reports not written.
        /// </summary>
        private (long ConnectionGeneration, DateTimeOffset Expires)? pendingLimitCut = null;
        private bool stoppedOutputForLimit = false;
        private bool restoreBufferedOutput = false;
        private ulong? pendingSleepPlanAddress = null;
        private ulong? programmedSleepPlanAddress = null;
        private ChargingStatusPowerSample? chargingStatusPowerSample;
        private string lastChargingStatus;
        private CancellationTokenSource pdmoTransitionCancellationTokenSource;
        private double lastWatts = 0;
        private CancellationTokenSource pio20CheckerCts;
        private CancellationTokenSource pio21CheckerCts;
        private CancellationTokenSource pdmo1CheckerCts;
        private CancellationTokenSource pdmo2CheckerCts;
        private Task directFullPdCheck;
        
        private const double ThresholdPIO20 = 3.0;
        private const double ThresholdPIO21 = 3.0;
        private const double ThresholdPDMO1 = 10.0;
        private const double ThresholdPDMO2 = 15.0;
        private const int DefaultCheckerTimeoutSeconds = 10;
        /// <summary>
        /// Also bounds the 50 ms wait loop in RunPendingResumeAsync as an iteration count: 40
        /// iterations of 50 ms is about two seconds.
        /// </summary>
        private const int DirectFullPdTimeoutSeconds = 40;
        private const int Pdmo2Step1TimeoutSeconds = 30;
        private const int Pdmo2Step2TimeoutSeconds = 30;
        private System.Timers.Timer zeroPowerMonitorTimer;
        private int zeroPowerRampRestartCount = 0;
        private bool zeroPowerMonitorBusy = false;
        private bool recoveryInProgress = false;
        private bool pdmo2FlowInProgress = false;
        private PowerRampUp currentPowerRampUp = null;
        private SchedulerOwnership.Ticket? schedulerTicket;
        private bool? hardwareLimiterActiveReport;
        private ExternalPowerRecordingSession externalRecording;
        private (long Generation, int Current, int Target, long SentTickMs)? lastChargeDeadline;
        internal const int MinFirmwareForOadi = 12;
        private const int MinFirmwareForSleepPlan = 15;
        private const int MaxTimerSeconds = 65535;
        private const double DefaultSleepDrainPctPerHour = 1.5;
        private bool oadiQuerySentThisConnection = false;
        private bool chargerStuckQuerySentThisConnection = false;
        private DateTime? sleepStartTime = null;
        private uint sleepStartLevel;
        private const string BusyMessage = "Manual Switch is still sending the last command. Wait a moment and try again.";
        private const string FirmwareBusyMessage = "A firmware update is in progress. USB power cannot be changed now.";
        private bool manualModeEnabled;
        private bool manualPowerOn;
        private bool manualPowerKnown;
        private long manualGeneration;
        private Engines.ManualSwitch.ExpectedFlip? manualExpectedFlip;
        private TaskCompletionSource<int> pendingOutputReply;
        internal const string ManualSwitchPropertyName = "ManualSwitchState";
        public event OnDestroy RequestDestroy;
        public event EventHandler<Models.HardwareModeDataEventArgs> HardwareModeDataUpdated;

        /// <summary>
        /// Returns false without starting when the engine is disposed, is not the app's current
        /// engine, is disconnected or has a zero address, when the bound settings belong to another
        /// address, or when a recording is already running.
        /// </summary>
        internal bool StartExternalPowerRecording(int profileIndex)
        {
            lock (externalRecordingGate)
            {
                if (ControlEngineDisposed ||
                    !ReferenceEquals(App.ControlEngine, this) ||
                    ble?.IsConnected != true ||
                    ble.currentDeviceAddress == 0 ||
                    vars.settings?.DeviceAddress != ble.currentDeviceAddress ||
                    externalRecording?.IsRecording == true)
                {
                    return false;
                }

                // Address and generation are captured before TryStart, so the check after it can
                // detect a reconnect or a switch to another device while the session was being
                // created.
                ulong deviceAddress = ble.currentDeviceAddress;
                long connectionGeneration = ble.ConnectionGeneration;
                var session = ExternalPowerRecordingSession.TryStart(
                    settingsManager,
                    deviceAddress,
                    connectionGeneration,
                    profileIndex,
                    ble.HeartbeatIntervalSeconds);
                // When TryStart returns null, or the link or current engine changed during
                // creation, the session is not stored and false is returned; only a stored session
                // yields true.
                if (session is null ||
                    !ble.IsConnected ||
                    ble.currentDeviceAddress != deviceAddress ||
                    ble.ConnectionGeneration != connectionGeneration ||
                    !ReferenceEquals(App.ControlEngine, this))
                {
                    return false;
                }

                externalRecording = session;
                return true;
            }
        }

        /// <summary>
        /// Clearing the field after Stop lets a later StartExternalPowerRecording pass its
        /// already-recording check.
        /// </summary>
        internal void StopExternalPowerRecording()
        {
            lock (externalRecordingGate)
            {
                externalRecording?.Stop();
                externalRecording = null;
            }
        }

        internal bool IsExternalPowerRecording
        {
            get
            {
                lock (externalRecordingGate)
                {
                    return externalRecording?.IsRecording == true;
                }
            }
        }

        internal bool IsExternalPowerRecordingPaused
        {
            get
            {
                lock (externalRecordingGate)
                {
                    return externalRecording?.IsPaused == true;
                }
            }
        }

        internal string ExternalPowerRecordingStopReason
        {
            get
            {
                lock (externalRecordingGate)
                {
                    // Gives an empty string when no session exists or the session has no reason.
                    return externalRecording?.StopReason ?? "";
                }
            }
        }

        internal bool SetExternalPowerRecordingChartMode(int mode)
        {
            lock (externalRecordingGate)
            {
                // Gives false when no session exists.
                return externalRecording?.SetChartMode(mode) == true;
            }
        }

        /// <summary>
        /// Resumes a paused session and otherwise pauses it; with no session nothing happens.
        /// </summary>
        internal void ToggleExternalPowerRecordingPause()
        {
            lock (externalRecordingGate)
            {
                if (externalRecording?.IsPaused == true)
                {
                    externalRecording.Resume();
                    return;
                }
                externalRecording?.Pause();
            }
        }

        /// <summary>
        /// The ownership token is the manual switch generation at the moment an automatic decision
        /// is made; AutomaticMayWrite compares later writes against it.
        /// </summary>
        private long CaptureAutomaticOwnership() => ManualSwitchState().Generation;

        /// <summary>
        /// Always false after disposal. Otherwise it passes the current manual mode, the decided
        /// and current generations, and the limiter report to AutomaticWriteRules, with an unknown
        /// report (null) treated as false.
        /// </summary>
        private bool AutomaticMayWrite(long decidedGeneration)
        {
            if (ControlEngineDisposed) return false;
            var snapshot = ManualSwitchState();
            return AutomaticWriteRules.MayWrite(
                snapshot.ModeEnabled,
                decidedGeneration,
                snapshot.Generation,
                hardwareLimiterActiveReport ?? false);
        }

        /// <summary>
        /// With a null owner the command is sent directly, with no checks; exceptions reach the
        /// caller and true is returned. With an owner, true means only that SendString completed
        /// without throwing. Whether the command went out depends on the callback, and onOutcome
        /// receives that result.
        /// </summary>
        private async Task<bool> SendOwnedAsync(BluetoothEngine connection, string command,
                                                CancellationToken token, long? owner,
                                                Action<long> beforeWrite = null,
                                                Action<bool> onOutcome = null)
        {
            if (owner is not { } decided)
            {
                await connection.SendString(command, token);
                return true;
            }
            // These cheap checks return false before anything is queued when the link is down, the
            // token is cancelled or ownership is already lost.
            if (connection?.IsConnected != true || token.IsCancellationRequested)
            {
                return false;
            }
            if (!AutomaticMayWrite(decided))
            {
                return false;
            }

            // The generation is captured before the await, so the callback compares the link seen
            // at decision time with the link at transmit time. For example, if a reconnect moves
            // the generation from 5 to 6, the callback answers false.
            long link = connection.ConnectionGeneration;
            try
            {
                await connection.SendString(command, token, "ControlEngine", () =>
                {
                    // Ownership is checked again inside the callback because the manual switch can
                    // change while the command waits to be sent.
                    if (!AutomaticMayWrite(decided) ||
                        !DeviceConnectionPolicy.MayTransmit(
                            link,
                            connection.ConnectionGeneration,
                            connection.IsConnected))
                    {
                        return false;
                    }
                    // beforeWrite receives the captured link generation only after both checks
                    // pass; the AT+PIO20 pause step uses it to call TrackLimitCut.
                    beforeWrite?.Invoke(link);
                    return true;
                }, onOutcome);
                return true;
            }
            catch (Exception e)
            {
                Helpers.LoggingHelper.Log($"Automatic write {command} failed: {e.Message}",
                    category: "ControlEngine");
                return false;
            }
        }

        /// <summary>
        /// Sends the passthrough resume commands in their order. Returns false
        /// if a step fails or hardware ownership is lost.
        /// </summary>
        private async Task<bool> SendOwnedPassthroughResumeAsync(BluetoothEngine connection,
                                                                 CancellationToken token,
                                                                 long owner)
        {
            string[] resume;
            // Commands are copied under the lock into an array because an await cannot run inside
            // a lock, and the loop then sends a stable snapshot.
            lock (passthroughGate) resume = passthrough.ResumeCommands().ToArray();
            foreach (var command in resume)
            {
                // Stops at the first false. Commands already sent are not undone.
                if (!await SendOwnedAsync(connection, command, token, owner)) return false;
            }
            return true;
        }

        /// <summary>
        /// Sends the full AT+PIO pause sequence for power passthrough ownership,
        /// registering the PIO20 limit-cut watcher when the command lands.
        /// </summary>
        private async Task<(bool Sent, Engines.Passthrough.PassthroughPolicy.VerificationTicket Ticket)>
        SendOwnedPassthroughPauseAsync(BluetoothEngine connection, CancellationToken token, long owner)
        {
            // Checked before arming verification, so a write that is already refused never starts
            // a verification ticket.
            if (!AutomaticMayWrite(owner)) return (false, null);

            string[] pause;
            Engines.Passthrough.PassthroughPolicy.VerificationTicket ticket;
            lock (passthroughGate)
            {
                pause = passthrough.PauseCommands().ToArray();
                // Arm verification before the PIO sequence begins writing.
                ticket = passthrough.BeginPauseVerification(DateTime.UtcNow);
            }
            foreach (var command in pause)
            {
                bool sent;
                // Only AT+PIO20 gets hooks: TrackLimitCut runs just before it is transmitted, and
                // a not-written outcome clears pendingLimitCut again.
                if (command == "AT+PIO20")
                {
                    sent = await SendOwnedAsync(connection, command, token, owner, TrackLimitCut,
                        written =>
                        {
                            if (written) return;
                            lock (stateLock) pendingLimitCut = null;
                        });
                }
                else
                {
                    sent = await SendOwnedAsync(connection, command, token, owner);
                }
                // Any failed step returns a null ticket, although verification was already begun
                // under the lock.
                if (!sent) return (false, null);
            }
            return (true, ticket);
        }

        /// <summary>
        /// Under stateLock, records the link and an expiry only when DesktopChargingPolicy allows
        /// tracking for the current output report; otherwise it clears the pending cut. An active
        /// fleet stop also clears both buffered-output flags.
        /// </summary>
        private void TrackLimitCut(long link)
        {
            lock (stateLock)
            {
                bool stoppingOutput = FleetStopActive;
                pendingLimitCut = DesktopChargingPolicy.CanTrackLimitCut(
                    link, outputReportGeneration, outputOn, stoppingOutput)
                    ? (link, DateTimeOffset.UtcNow + Engines.ManualSwitch.ManualSwitchTiming.WriteWindow)
                    : null;
                if (stoppingOutput)
                {
                    stoppedOutputForLimit = restoreBufferedOutput = false;
                }
            }
        }

        private PowerModeLinkState LivePowerModeLink()
        {
            // Generation falls back to 0 and connected to false when there is no Bluetooth engine.
            return new PowerModeLinkState(
                LiveDeviceAddress(),
                ble?.ConnectionGeneration ?? 0,
                ble?.IsConnected == true);
        }

        /// <summary>
        /// Sends one power-mode command step. Without a target the command goes
        /// through the owned write path; with a target it is written bound to
        /// that link once the step is admitted.
        /// </summary>
        private async Task<bool> SendPowerModeStepAsync(BluetoothEngine connection, string command,
                                                        CancellationToken token,
                                                        long? owner,
                                                        PowerModeTarget? target)
        {
            // Untargeted steps use the owned path, so a null owner there sends directly with no
            // checks.
            if (target is not { } bound)
            {
                return await SendOwnedAsync(connection, command, token, owner);
            }
            // Bound steps need admission first, and only ManualWriteResult.Written counts as
            // success.
            if (!MayWriteBoundStep(bound, owner)) return false;
            var result = await SendBoundPowerModeAsync(
                connection, command, token, bound, owner);
            return result == Engines.ManualSwitch.ManualWriteResult.Written;
        }

        /// <summary>
        /// With an owner, the automatic handoff rule gets the live link, the current
        /// AutomaticMayWrite answer and the intentional-pause flag. Without one, the user-step rule
        /// is applied with the deferred flag.
        /// </summary>
        private bool MayWriteBoundStep(PowerModeTarget target, long? owner)
        {
            if (owner is { } decided)
            {
                return PowerModeHandoffRules.MayWriteAutomatic(
                    target,
                    LivePowerModeLink(),
                    AutomaticMayWrite(decided),
                    vars.chargingIntentionallyPaused);
            }
            return PowerModeHandoffRules.MayWriteUserStep(
                target, LivePowerModeLink(), IsPowerModeChangeDeferred);
        }

        /// <summary>
        /// Runs the pending power-mode resume plan bound to the given target:
        /// the ordered command steps, the PDMO2 flow and the direct full-PD check.
        /// </summary>
        private async Task<PendingResumeOutcome> RunPendingResumeAsync(
            BluetoothEngine connection,
            PowerModeTarget bound,
            PowerMode targetMode,
            bool knownCapableLaptop,
            long ownership,
            CancellationToken token)
        {
            string[] resume;
            // Snapshot taken under the lock, for the same reason as in the passthrough resume.
            lock (passthroughGate) resume = passthrough.ResumeCommands().ToArray();
            // The PD-capable argument is true when the link is a laptop service, the bound profile
            // has PD capability, or a PD supply was reported.
            var plan = new PendingResumePlan(
                targetMode,
                isPdSupplyAvailable,
                knownCapableLaptop,
                connection.IsLaptopService
                    || vars.settings.HasPowerDeliveryCapability
                    || isPdSupplyAvailable,
                connection.IsLaptopService,
                FirmwareVersionThisConnection,
                Engines.Passthrough.PerDeviceHalfPower.IsEnabled(vars.settings),
                halfPowerModeActive,
                resume);
            // The direct full-PD intent is captured once, before the plan runs, and handed to the
            // check callback.
            var directFullPd = DirectFullCheckIntent();
            return await PendingPowerModeResume.RunAsync(
                plan,
                new PendingStepWriter(async command =>
                {
                    bool sent = await SendPowerModeStepAsync(
                        connection, command, token, ownership, bound);
                    // Local state follows only confirmed steps. AT+HALF0 clears
                    // halfPowerModeActive, AT+HALF1 sets it, and AT+PDMO2 records state 2. Other
                    // commands leave state unchanged.
                    if (sent)
                    {
                        if (command == "AT+HALF0") halfPowerModeActive = false;
                        else if (command == "AT+HALF1") halfPowerModeActive = true;
                        else if (command == "AT+PDMO2") currentPdmoState = 2;
                    }
                    return sent;
                }),
                new PendingRampRunner(async () =>
                {
                    // wait briefly while a PDMO2 flow is already in flight
                    for (int i = 0; pdmo2FlowInProgress
                        && i < DirectFullPdTimeoutSeconds; i++)
                    {
                        // Task.Delay with the token throws when cancelled, which ends the ramp
                        // runner early.
                        await Task.Delay(50, token);
                    }
                    // Stays null unless the two-step flow reports a mode through its callback, and
                    // that value is what the runner returns.
                    PowerMode? reported = null;
                    await ExecutePdmo2TwoStepFlow(ownership, token, false,
                        mode => reported = mode,
                        targetMode, bound);
                    return reported;
                }),
                () => StartDirectFullPdCheck(bound, ownership, token, directFullPd));
        }

        /// <summary>
        /// While charging is intentionally paused and allowDuringPause is false, nothing is sent.
        /// Untargeted calls then return true so an automatic job settles, and targeted calls return
        /// false. With the default null owner and target, the send goes out directly.
        /// </summary>
        private async Task<bool> SendPdmo2WithRateLimit(
            CancellationToken cancellationToken, bool allowDuringPause = false,
            long? owner = null, PowerModeTarget? target = null)
        {
            if (vars.chargingIntentionallyPaused && !allowDuringPause)
            {
                Helpers.LoggingHelper.Log("PDMO2 command blocked - charging is intentionally paused");
                return target == null; // an automatic job blocked by the pause settles success
            }

            if (!await SendPowerModeStepAsync(ble, "AT+PDMO2", cancellationToken, owner, target)) return false;
            currentPdmoState = 2;
            Helpers.LoggingHelper.Log($"PDMO2 command sent with rate limiting");
            return true;
        }

        /// <summary>
        /// Stores the dependencies, marks the engine active in the shared variables, creates the
        /// charging meter, subscribes events and sets up the zero-power monitor; charge decisions
        /// wait for Start.
        /// </summary>
        public ControlEngine(MyScanResult activeDevice, BatteryEngine batteryManager, BluetoothEngine bluetoothEngine,
                             IDeviceScannerStatusHandler deviceScannerStatusHandler, IEnergyService energyService,
                             ISystemEventsService systemEventsService, Settings.Structures.SettingsManager settingsManager,
                             ISchedulerStatusMessageHandler schedulerStatusMessage, SchedulerEngine schedulerEngine)
        {
            vars.isControlEngineActive = true;
            batteryEngine = batteryManager;
            ble = bluetoothEngine;
            ActiveDevice = activeDevice;
            _deviceScannerStatusHandler = deviceScannerStatusHandler;
            _energyService = energyService;
            _systemEventsService = systemEventsService;
            this.settingsManager = settingsManager;
            _schedulerStatusMessageHandler = schedulerStatusMessage;
            this.schedulerEngine = schedulerEngine;
            batteryChargingMeter = new Engines.Battery.BatteryChargingMeter(batteryEngine);
            SubscribeEvents();
            Helpers.LoggingHelper.Log("ControlEngine initialized");
            InitZeroPowerMonitor();
        }

        /// <summary>
        /// Stops the watchdog, resets the charging profile recorder and records the sleep start
        /// time and charge level. Ownership and the link generation are captured before any await,
        /// so later checks refer to the state at sleep entry.
        /// </summary>
        private async Task SystemEventsService_EnterSleep()
        {
            Helpers.LoggingHelper.Log("Start SystemEventsService_EnterSleep");
            ble.SetWatchdogTimer(false);
            vars.ChargingProfileRecorder.Reset();
            sleepStartTime = DateTime.UtcNow;
            sleepStartLevel = batteryEngine.chargeLevel;
            long ownership = CaptureAutomaticOwnership();
            var handoffConnection = ble;
            long handoffLink = handoffConnection.ConnectionGeneration;

            bool dischargingNow = lastDesiredChargingState == PowerState.Discharging;
            bool auraOneSleepCadence =
                DesktopChargingPolicy.UsesLegacyEstimatedTimers(
                    handoffConnection.IsLaptopService, FirmwareVersionThisConnection);
            // Discharging on a link that uses legacy estimated timers sends AT+BEFC0 and then the
            // sleep charge plan. Every other case sends AT+BEFC1 and arms the failsafe only when
            // not discharging.
            if (dischargingNow && auraOneSleepCadence)
            {
                // CancellationToken.None: these final writes are not tied to any token that could
                // be cancelled during sleep entry.
                await SendOwnedAsync(ble, "AT+BEFC0", CancellationToken.None, ownership);
                try { await SendSleepChargePlan(ownership); }
                catch (Exception e)
                { Helpers.LoggingHelper.Log($"Sleep: charge plan failed: {e.Message}"); }
            }
            else
            {
                await SendOwnedAsync(ble, "AT+BEFC1", CancellationToken.None, ownership);
                // Arm the failsafe before the link drops while charging.
                if (!dischargingNow)
                {
                    await ArmChargingFailsafe(ble, defaultCancellationTokenSource.Token, ownership);
                }
            }

            // Set before Disconnect is called, so the disconnect is marked as intended while it
            // happens.
            vars.intendedDisconnect = true;
            // If the engine was swapped or reconnected during the awaits above, the manual switch
            // state belongs to the new link and is left alone.
            if (ReferenceEquals(ble, handoffConnection) &&
                handoffConnection.ConnectionGeneration == handoffLink)
            {
                InvalidateManualSwitchForLinkLoss("SystemEventsService_EnterSleep");
            }
            await ble.Disconnect(true, "SystemEventsService_EnterSleep");
            Helpers.LoggingHelper.Log("End SystemEventsService_EnterSleep");
            // Set only after Disconnect returns.
            vars.SystemIsSleeping = true;
        }

        internal DeviceSettingsStructure BoundDeviceProfile => vars.settings;

        /// <summary>
        /// Loads and binds the stored profile of the active device; throws when
        /// the profile cannot be bound.
        /// </summary>
        private void HydrateDeviceProfile(CancellationToken token, NewDeviceProfileSeed newProfileSeed)
        {
            if (settingsManager == null)
                throw new InvalidOperationException("Device profile cannot load: no settings manager");

            ulong expectedAddress = ActiveDevice?.deviceAddress ?? 0UL;
            var verdict = ControlEngineProfileHydration.Hydrate(
                expectedAddress,
                () => new ProfileLink(
                    ble.IsConnected, ble.Disconnecting, ble.currentDeviceAddress, ble.ConnectionGeneration),
                address =>
                {
                    if (!settingsManager.TryLoadProfileForAttach(address, newProfileSeed, out var loaded))
                        throw new InvalidOperationException(
                            "Stored device profile is not genuine for this device; attach refused");
                    return loaded;
                },
                profile => profile.DeviceAddress,
                profile => vars.settings = profile,
                () => token.IsCancellationRequested);

            if (verdict == ProfileHydrationVerdict.Ready)
            {
                initialDecisionGate.MarkHydrated(expectedAddress);
                Helpers.LoggingHelper.Log(
                    $"Device profile bound to {BluetoothEngine.MacToHex(expectedAddress)}");
                return;
            }

            // On any verdict other than Ready, cancellation takes precedence:
            // ThrowIfCancellationRequested raises OperationCanceledException before the
            // InvalidOperationException naming the verdict.
            Helpers.LoggingHelper.Log($"Device profile not bound: {verdict}");
            token.ThrowIfCancellationRequested();
            throw new InvalidOperationException($"Device profile not bound: {verdict}");
        }

        /// <summary>
        /// Starts owned scheduling for the bound device once the handoff gate
        /// accepts the profile commit; releases the ticket again if the engine
        /// was disposed meanwhile.
        /// </summary>
        public void BeginSchedulerAfterHandoff(ZenbeTro.Settings.NewProfileCommitResult commit)
        {
            if (!schedulerHandoffGate.TryBegin(commit))
            {
                Helpers.LoggingHelper.Log($"Scheduler not begun on handoff: {commit}",
                    category: "ControlEngine");
                return;
            }

            var scheduler = schedulerEngine;
            ulong deviceAddress = BoundDeviceProfile?.DeviceAddress ?? 0;
            // Nothing starts when the engine is disposed, no scheduler exists or no device address
            // is bound.
            if (controlEngineDisposed || scheduler == null || deviceAddress == 0)
            {
                return;
            }
            var ticket = scheduler.BeginOwnedSchedule(deviceAddress);
            bool disposedDuringHandoff;
            // Disposal is checked again under stateLock because BeginOwnedSchedule ran in between.
            // The ticket is either stored or released right after, so ownership is never left held
            // by a disposed engine.
            lock (stateLock)
            {
                disposedDuringHandoff = controlEngineDisposed;
                if (!disposedDuringHandoff) schedulerTicket = ticket;
            }
            if (disposedDuringHandoff) scheduler.ReleaseOwnership(ticket);
        }

        /// <summary>
        /// async void, so every exception is caught and logged here. The inner empty catch keeps a
        /// logging failure from escaping to the caller's context.
        /// </summary>
        public async void Start()
        {
            try
            {
                Helpers.LoggingHelper.Log("ControlEngine.Start() - Entry point reached");

                if (ControlEngineDisposed || ble == null)
                {
                    Helpers.LoggingHelper.Log("ControlEngine.Start() - Aborting: engine disposed or BLE is null");
                    return;
                }

                if (ble.IsConnected)
                {
                    Helpers.LoggingHelper.Log("ControlEngine.Start() - BLE connected, setting watchdog timer");
                    // The stored heartbeat interval is applied before the watchdog is enabled.
                    ApplyStoredHeartbeatInterval();
                    ble.SetWatchdogTimer(true);
                    Helpers.LoggingHelper.Log("ControlEngine.Start() - Watchdog timer set successfully");

                    Helpers.LoggingHelper.Log("ControlEngine.Start() - Initializing charging status display");
                    // Confirmation state, the expected power state and the initial-decision flag
                    // are reset before the zero-power monitor starts and the first decision runs.
                    WaitingForPowerStateConfirmation = false;
                    expectedPowerState = PowerState.Stable;
                    isInitialChargeDecision = true;
                    StartZeroPowerMonitor();

                    // Connection, address and generation are captured before the awaits, so the
                    // fleet info query stays bound to the link seen at start.
                    var infoConnection = ble;
                    ulong infoAddress = infoConnection.currentDeviceAddress;
                    long infoGeneration = infoConnection.ConnectionGeneration;

                    // MarkStarted runs before the initial decision here and is also called when
                    // disconnected, so the gate records every start.
                    initialDecisionGate.MarkStarted();
                    await RunInitialChargeDecisionAsync("ControlEngine.Start");
                    await QueryFleetDeviceInfo(infoConnection, infoAddress, infoGeneration, false);
                }
                else
                {
                    Helpers.LoggingHelper.Log("ControlEngine.Start() - BLE not connected, skipping watchdog");
                    initialDecisionGate.MarkStarted();
                }

                Helpers.LoggingHelper.Log("ControlEngine.Start() - Method completing normally");
            }
            catch (Exception ex)
            {
                try
                {
                    Helpers.LoggingHelper.Log($"ControlEngine.Start() - Exception: {ex.Message}");
                    Helpers.LoggingHelper.Log($"ControlEngine.Start() - Exception stack: {ex.StackTrace}");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns false when no Bluetooth engine exists and true when it is already connected.
        /// Otherwise it waits, with no cancellation, for a connect to the active device's address.
        /// </summary>
        private async Task<bool> HandleFalseConnect()
        {
            string sourceClass = "ControlEngine.HandleFalseConnect";
            if (ble == null)
            {
                Helpers.LoggingHelper.Log("[Bug] Control engine was initialized with bluetooth engine as null", sourceClass);
                return false;
            }

            return ble.IsConnected || await ble.Connect(ActiveDevice.deviceAddress, CancellationToken.None, sourceClass);
        }
    }
}
