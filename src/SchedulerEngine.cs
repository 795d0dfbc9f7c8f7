/*
 * Decides when a device's charging schedule holds the battery at a base limit and when it lifts it
 * to a top-up level, and measures per-percent charge times that feed the start-time estimates.
 * Battery-level notifications from BatteryEngine record charging-profile steps and update a
 * per-percent timing profile. Public calls, a repeating 10-second battery timer, a one-shot
 * hold-end timer and a one-shot pause-expiry timer all lead to EvaluateSchedule, which runs under
 * checkSchedulerLock. EvaluateSchedule loads the current device's rows from disk and asks
 * SchedulerHold.Evaluate for an outcome. ApplyOutcome then writes the hold into shared
 * VariablesSingleton fields, persists expired rows, refreshes the next-schedule snapshot and
 * raises events. Ownership tickets bind timer callbacks to one device address, and requests made
 * before a confirmed battery percent are held and folded into the next evaluation.
 */
using ZenbeTro.Engines;
using ZenbeTro.Helpers;
using ZenbeTro.Managers;
using ZenbeTro.Services.Analytics;
using ZenbeTro.Settings;
using ZenbeTro.Settings.Structures;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Encodings.Web;
using System.Timers;
using Timer = System.Timers.Timer;

namespace ZenbeTro
{
    /// <summary>
    /// Disposable because it subscribes to settings and battery notifications and owns three
    /// timers; Dispose unsubscribes from all of them and stops and disposes the timers.
    /// </summary>
    public class SchedulerEngine : IDisposable
    {
        /// <summary>
        /// Result kinds of CommitManualChargeLimit: NoChange for a disposed engine, an unchanged
        /// value or an unacceptable limit; StateMismatch when the stored ChargeLimit no longer
        /// equals the new value; OccurrenceSkipped when the running or imminent occurrence was
        /// stopped; EvaluationRequired in every other case.
        /// </summary>
        public enum ManualLimitCommitOutcome
        {
            NoChange,
            StateMismatch,
            OccurrenceSkipped,
            EvaluationRequired
        }

        /// <summary>
        /// BaseUpdated is true only when UpdateNextScheduleBase rewrote and saved the next row's
        /// base limit.
        /// </summary>
        public readonly record struct ManualLimitCommitResult(
            ManualLimitCommitOutcome Outcome,
            bool BaseUpdated);

        public TimeOnly TimeOfTheNextSchedule { get; private set; }
        /// <summary>
        /// Computed from the stored pause for the current address at the current UTC time on every
        /// read, so its value can change with the clock alone, with no call into this class.
        /// </summary>
        public bool IsManuallySkipped => SchedulerSkipRules.ActivePause(vars.settings, CurrentDeviceAddress, DateTime.UtcNow).HasValue;
        public DateTime? NextScheduleAt => nextScheduleAt;
        public int? NextBaseLimit => nextBaseLimit;

        /// <summary>
        /// Returns the snapshot only when it was taken for the device address and link generation
        /// that are live now; a zero address or a snapshot from an earlier connection yields null,
        /// so the UI never shows another link's occurrence.
        /// </summary>
        internal ChargingStatusOccurrence? CurrentChargingStatusOccurrence()
        {
            // The volatile field is read once into a local, so every check below and the returned
            // occurrence come from the same snapshot.
            StatusSelection selection = statusSelection;
            return selection is not null
                && selection.Address != 0
                && selection.Address == CurrentDeviceAddress
                && selection.LinkGeneration == CurrentLinkGeneration
                    ? selection.Occurrence
                    : null;
        }

        /// <summary>
        /// Pairs the status snapshot with a resume binding for the given connection; returns null
        /// when there is no connection, no snapshot, or the snapshot belongs to a different address
        /// or link generation than the connection's session.
        /// </summary>
        internal (SchedulerResumeBinding Binding, ChargingStatusOccurrence Occurrence, bool TopUpInProgress)? CaptureStatusSelection(
            object connection)
        {
            StatusSelection selection = statusSelection;
            if (connection is null
                || selection is null
                || selection.Address == 0)
            {
                return null;
            }

            SchedulerResumeSession session = CurrentResumeSession(connection);
            if (selection.Address != session.DeviceAddress
                || selection.LinkGeneration != session.LinkGeneration)
            {
                return null;
            }

            ChargingStatusOccurrence occurrence = selection.Occurrence;
            SchedulerResumeBinding binding = new(
                connection,
                selection.Address,
                selection.LinkGeneration,
                skipGeneration,
                occurrence.At,
                occurrence.TopUp,
                IsManuallySkipped,
                occurrence.Base);
            // Rechecks after building the binding: if an evaluation replaced the snapshot or the
            // session moved on in between, the binding could describe a different occurrence than
            // the one returned, so the whole capture is discarded.
            if (!ReferenceEquals(selection, statusSelection)
                || !session.SameAs(CurrentResumeSession(connection)))
            {
                return null;
            }

            return (binding, occurrence, selection.TopUpInProgress);
        }

        /// <summary>
        /// Returns null outside the occurrence's base-enforcement window; inside it, the policy
        /// receives the seconds left until the occurrence, the estimated top-up duration and the
        /// estimation buffer, which includes the learned adaptive offset.
        /// </summary>
        internal long? SecondsUntilScheduleResumeStarts(
            DateTime now,
            ChargingStatusOccurrence occurrence,
            uint? level)
        {
            if (!DesktopChargingPolicy.InBaseWindow(
                now,
                occurrence.At,
                vars.settings.SchedulerBaseEnforcementWindow))
            {
                return null;
            }

            // With no battery level supplied the top-up duration counts as zero, so the estimate
            // then depends only on the time left and the buffer.
            long topUpSeconds = level is { } value
                ? GetChargeTimeBetweenLevels((int)value, occurrence.TopUp)
                : 0;
            return DesktopChargingPolicy.SecondsUntilChargeStarts(
                (occurrence.At - now).TotalSeconds,
                topUpSeconds,
                EstimationBufferSeconds());
        }

        /// <summary>
        /// Zero when no Bluetooth engine is attached; the methods here treat address zero as having
        /// no device.
        /// </summary>
        public ulong CurrentDeviceAddress => ble?.currentDeviceAddress ?? 0;
        private long CurrentLinkGeneration => ble?.ConnectionGeneration ?? 0;

        /// <summary>
        /// The session bundles connection, address and link generation; comparing two sessions
        /// shows whether a reconnect or device change happened between them.
        /// </summary>
        internal SchedulerResumeSession CurrentResumeSession(object? connection) => new(
            connection,
            CurrentDeviceAddress,
            CurrentLinkGeneration);

        /// <summary>
        /// Snapshots every value the resume card shows (skip generation, next occurrence, top-up
        /// level, pause state and base limit), so a later comparison against a fresh binding
        /// reveals whether the card has gone stale.
        /// </summary>
        internal SchedulerResumeBinding CaptureResumeBinding(object connection) => new(
            connection,
            CurrentDeviceAddress,
            CurrentLinkGeneration,
            skipGeneration,
            nextScheduleAt,
            NextTopUpLevel,
            IsManuallySkipped,
            nextBaseLimit);

        /// <summary>
        /// Reevaluates on behalf of the shown resume card only while this is still the app's
        /// scheduler engine, the controls are usable and the resume rules accept the shown binding
        /// against a live one; CheckScheduler takes checkSchedulerLock again, which C# lock allows
        /// on the same thread.
        /// </summary>
        internal bool TryRecheckDueTopUp(SchedulerResumeBinding shown)
        {
            lock (checkSchedulerLock)
            {
                ControlEngine? controls = App.ControlEngine;
                if (disposed
                    || !ReferenceEquals(App.SchedulerEngine, this)
                    || controls?.CanUseSchedulerControls != true)
                {
                    return false;
                }
                // A null percent is passed when no confirmed reading exists, and the rules decide
                // how that case is treated.
                uint? currentPercent = batteryEngine.TryGetCurrentPercent(out uint percent) ? percent : null;
                if (!SchedulerResumeRules.CanRecheckDueTopUp(
                    shown,
                    CaptureResumeBinding(controls),
                    vars.settings.ChargingSchedulerEnabled,
                    IsDueToStart(),
                    currentPercent))
                {
                    return false;
                }

                CheckScheduler(false, false, nameof(TryRecheckDueTopUp));
                return true;
            }
        }

        /// <summary>
        /// Dismissal is tracked per shown binding, so a card whose binding changes is not hidden by
        /// an earlier dismissal.
        /// </summary>
        internal bool IsResumeCardDismissed(SchedulerResumeBinding shown)
            => resumeDismissal.IsDismissed(shown);

        /// <summary>
        /// Dismisses only when the shown binding still matches one captured from the live
        /// connection.
        /// </summary>
        internal bool TryDismissShownResumeCard(
            SchedulerResumeBinding shown,
            object liveConnection)
            => resumeDismissal.TryDismiss(shown, CaptureResumeBinding(liveConnection));

        /// <summary>
        /// Notice dismissals are keyed by session (connection, address and link generation) rather
        /// than by occurrence.
        /// </summary>
        internal bool IsNoticeDismissed(object? connection)
            => noticeDismissal.IsDismissed(CurrentResumeSession(connection));

        internal bool TryDismissShownNotice(
            SchedulerResumeSession shown,
            object? liveConnection)
            => noticeDismissal.TryDismiss(shown, CurrentResumeSession(liveConnection));

        /// <summary>
        /// Each call reads the confirmed percent and resolves the whole charge target under the
        /// lock, then keeps only the window flag.
        /// </summary>
        public bool IsInBaseEnforcementWindow() =>
            ResolveChargeTarget(ConfirmedBatteryLevel()).InWindow;

        /// <summary>
        /// Same resolution as IsInBaseEnforcementWindow, keeping only the limit; an unknown percent
        /// falls back to the manual limit unless a top-up is active.
        /// </summary>
        public uint EffectiveChargeLimit() =>
            ResolveChargeTarget(ConfirmedBatteryLevel()).Limit;

        private uint? ConfirmedBatteryLevel()
            => batteryEngine.TryGetCurrentPercent(out uint percent) ? percent : null;

        /// <summary>
        /// Picks the limit in priority order: the manual limit when the scheduler is off or paused,
        /// the engaged top-up level while a schedule is active, the enforced base of the current
        /// occurrence when a percent is known, and the manual limit otherwise. Only the third case
        /// reports InWindow. For example, enabled and idle with an occurrence whose EnforcedBase
        /// returns 60 yields (60, false, true).
        /// </summary>
        internal (uint Limit, bool SchedulerActive, bool InWindow) ResolveChargeTarget(uint? percent)
        {
            lock (checkSchedulerLock)
            {
                uint fallback = DesktopChargingPolicy.EffectiveManualLimit(
                    vars.settings.ChargeLimit);
                if (!vars.settings.ChargingSchedulerEnabled || IsManuallySkipped)
                {
                    return (fallback, false, false);
                }

                // An engaged top-up wins over any base window, so the limit cannot drop to the
                // base while the schedule is charging up.
                if (vars.chargingSchedulerActive && activeTopUpLevel is { } activeLimit)
                {
                    return ((uint)activeLimit, true, false);
                }

                ChargingStatusOccurrence? occurrence = CurrentChargingStatusOccurrence();
                // Needs both a confirmed percent and an occurrence belonging to the live device
                // and link; EnforcedBase decides whether the base applies at this moment.
                if (percent is { } currentPercent
                    && occurrence?.EnforcedBase(
                        DateTime.UtcNow,
                        currentPercent,
                        vars.settings.SchedulerBaseEnforcementWindow,
                        EstimationBufferSeconds()) is { } enforcedBase)
                {
                    return ((uint)enforcedBase, false, true);
                }

                return (fallback, false, false);
            }
        }

        public event Action? OnSchedulerStopped;
        public event Action? OnSchedulerTriggered;
        public event Action<bool>? OnNextScheduleUpdated;
        public event Action? OnSchedulerTimerFinished;

        public bool DevicePowerProfileInitialized { get; private set; }

        /// <summary>
        /// Created once and never replaced; its interval and Elapsed handler are set in
        /// BeginOwnedSchedule and removed on release or dispose.
        /// </summary>
        private readonly Timer batteryCheckTimer = new Timer();
        private readonly object checkSchedulerLock = new();

        /// <summary>
        /// False until the first charging level change; that step only starts the clock, because
        /// its start time is unknown and would skew the measured duration.
        /// </summary>
        private bool chargeTimerInit;
        /// <summary>
        /// Reset at every charging level step, so the next measured sample covers exactly one
        /// percent.
        /// </summary>
        private DateTime percentStartTime = DateTime.UtcNow;        // used for measurement of time taken to charge/discharge per percentage
        private readonly VariablesSingleton vars = VariablesSingleton.Instance;
        /// <summary>
        /// Learns whether scheduled charges start too early or too late and returns deltas that
        /// adjust adaptiveStartOffsetSeconds.
        /// </summary>
        private readonly SchedulerAdaptiveTiming adaptiveTiming = new();

        public int NextTopUpLevel { get; private set; } = -1;
        public int DayOfNextSchedule { get; private set; } = -1;

        private readonly SchedulerResumeDismissal resumeDismissal = new();
        private readonly SchedulerNoticeDismissal noticeDismissal = new();
        /// <summary>
        /// Nullable because Dispose sets it to null; EnsureScheduleFinishedTimer recreates it and
        /// reattaches the owned hold tick.
        /// </summary>
        private Timer? scheduleFinishedTimer = new Timer(TimeSpan.FromHours(1));
        /// <summary>
        /// Its Elapsed handler is swapped on each ArmSkip through AttachSkipExpiry, so only the
        /// latest arm receives the expiry.
        /// </summary>
        private Timer? skipScheduleRestartTimer = new Timer(TimeSpan.FromHours(5)); // switches back to the scheduled once done
        /// <summary>
        /// Hands out tickets per device address; MayOwn checks a ticket against the live address
        /// before any timer callback acts.
        /// </summary>
        private readonly SchedulerOwnership ownership = new();

        /// <summary>
        /// A separate lock that serializes profile resets with profile step recording, independent
        /// of checkSchedulerLock.
        /// </summary>
        private readonly object chargingProfileResetGate = new();
        /// <summary>
        /// Kept so the previous expiry lambda can be unsubscribed before a new arm attaches its
        /// own.
        /// </summary>
        private ElapsedEventHandler? skipExpiredTick;



        private SettingsManager? settingsManager;
        private BatteryEngine batteryEngine;
        private BluetoothEngine? ble;
        private readonly JsonSettingsManager? appSettings;

        /// <summary>
        /// Lambdas that capture the ticket from BeginOwnedSchedule; they are stored so the exact
        /// delegates can be detached later.
        /// </summary>
        private ElapsedEventHandler? ownedBatteryTick;
        private ElapsedEventHandler? ownedHoldTick;

        // Engagement state is read by ResolveChargeTarget and written by
        // evaluations; both run under checkSchedulerLock.
        private long skipGeneration;
        /// <summary>
        /// UTC time of the occurrence chosen by the last selection or evaluation; null when no
        /// occurrence is pending.
        /// </summary>
        private DateTime? nextScheduleAt;
        /// <summary>
        /// The latest skip arm; OnSkipExpired passes it to SchedulerSkipRules.MayExpire together
        /// with the arm that fired.
        /// </summary>
        private SkipArm? activeSkip;
        /// <summary>
        /// Occurrence time of the engaged recurring target, as reported by the hold state.
        /// </summary>
        private DateTime? engagedTarget;
        /// <summary>
        /// Set by ApplyHold to the live address while a hold is active and to null otherwise;
        /// BeginOwnedSchedule uses it to spot a device change.
        /// </summary>
        private ulong? engagedDevice;
        /// <summary>
        /// Hold end the last outcome armed; FinishScheduledCharge rearms the timer from it, and
        /// schedule edits clear it.
        /// </summary>
        private DateTime? armedHoldEnd;
        /// <summary>
        /// Occurrence retired by the last outcome, valid only for finishedDevice;
        /// CurrentFinishedTarget hides it from any other address.
        /// </summary>
        private DateTime? finishedTarget;
        private ulong? finishedDevice;
        /// <summary>
        /// Base limit resolved against the top-up level by SetNextSchedule; null when the row has
        /// no authored base.
        /// </summary>
        private int? nextBaseLimit;
        /// <summary>
        /// Top-up level of the active hold; ResolveChargeTarget returns it while the scheduler is
        /// active.
        /// </summary>
        private int? activeTopUpLevel;
        /// <summary>
        /// True while the active hold comes from a one-time row; SetNextSchedule uses it to match
        /// pinned one-time occurrences.
        /// </summary>
        private bool activeOneTime;

        private bool disposed;

        // Requests held until a confirmed battery reading is available.
        private bool pendingUpdated;
        /// <summary>
        /// Both flags are ORed with each held request and consumed once an evaluation is applied.
        /// </summary>
        private bool pendingForcedStart;




        /// <summary>
        /// Immutable snapshot of the next occurrence, tagged with the address and link generation
        /// it was computed for; TopUpInProgress records whether the active hold matches it.
        /// </summary>
        private sealed record StatusSelection(
            ulong Address,
            long LinkGeneration,
            ChargingStatusOccurrence Occurrence,
            bool TopUpInProgress);

        /// <summary>
        /// Learned seconds added to every estimation buffer; loaded clamped from app settings and
        /// persisted whenever AdjustAdaptiveOffset changes it.
        /// </summary>
        private volatile int adaptiveStartOffsetSeconds;

        // Written under checkSchedulerLock, but CaptureStatusSelection and
        // CurrentChargingStatusOccurrence read it without the lock; volatile
        // keeps that lock-free read fresh across threads.
        private volatile StatusSelection? statusSelection;


        /// <summary>
        /// The adaptive offset is clamped on load so a stored out-of-range value cannot distort
        /// estimates; both timers are made one-shot, as each arm sets its own interval.
        /// </summary>
        public SchedulerEngine(
            BatteryEngine batteryEngine,
            BluetoothEngine ble,
            SettingsManager settingsManager,
            JsonSettingsManager? appSettings = null)
        {
            this.batteryEngine = batteryEngine;
            this.ble = ble;
            this.settingsManager = settingsManager;
            this.appSettings = appSettings;
            this.adaptiveStartOffsetSeconds = SchedulerAdaptiveTiming.ClampOffset(
                appSettings?.Settings.SchedulerAdaptiveOffsetSeconds ?? 0);
            vars.SettingsUpdated += OnSettingsUpdated;
            batteryEngine.PropertyChanged += BatteryEngine_PropertyChanged;
            scheduleFinishedTimer.AutoReset = false;
            skipScheduleRestartTimer.AutoReset = false;
        }

        /// <summary>
        /// Runs on BatteryEngine notifications. A change in IsCharging resets the profile recorder
        /// when charging stops; a chargeLevel change without a confirmed percent also resets it;
        /// any other property is ignored. Exceptions from level handling are logged so they do not
        /// propagate back into BatteryEngine's notification.
        /// </summary>
        private void BatteryEngine_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (disposed)
            {
                return;
            }
            if (e.PropertyName == nameof(BatteryEngine.IsCharging))
            {
                if (!batteryEngine.IsCharging)
                {
                    vars.ChargingProfileRecorder.Reset();
                }
                return;
            }
            if (e.PropertyName != nameof(BatteryEngine.chargeLevel))
            {
                return;
            }
            if (!batteryEngine.HasCurrentPercent)
            {
                vars.ChargingProfileRecorder.Reset();
                return;
            }

            try
            {
                BatteryEngine_OnBatteryLevelChanged((int)batteryEngine.chargeLevel);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"BatteryEngine_PropertyChanged failed: {ex.Message}", "SchedulerEngine");
            }
        }

        /// <summary>
        /// Recreates the pause-expiry timer when Dispose has set it to null, keeping the one-shot
        /// behaviour.
        /// </summary>
        private void EnsureSkipScheduleRestartTimer()
        {
            if (skipScheduleRestartTimer == null)
            {
                skipScheduleRestartTimer = new Timer(TimeSpan.FromHours(5));
                skipScheduleRestartTimer.AutoReset = false;
            }
        }

        /// <summary>
        /// Removing the previous lambda first leaves exactly one expiry handler, and it carries the
        /// arm it belongs to.
        /// </summary>
        private void AttachSkipExpiry(SkipArm armed)
        {
            skipScheduleRestartTimer!.Elapsed -= skipExpiredTick;
            skipExpiredTick = (_, _) => OnSkipExpired(armed);
            skipScheduleRestartTimer.Elapsed += skipExpiredTick;
        }

        /// <summary>
        /// Handles pause expiry for one arm. It does nothing when the rules say this arm may not
        /// expire, when the device changed, when the stored pause no longer equals the armed
        /// deadline, or when the link is not connected and steady. A timer that fires before the
        /// deadline rearms; otherwise the pause is cleared and the scheduler reevaluates.
        /// </summary>
        private void OnSkipExpired(SkipArm armed)
        {
            lock (checkSchedulerLock)
            {
                if (!SchedulerSkipRules.MayExpire(armed, activeSkip))
                {
                    return;
                }
                { if (!(armed.Device == CurrentDeviceAddress
                        && vars.settings?.SchedulerPauseUntil is { } currentPause
                        && currentPause == armed.Deadline
                        && ble is { IsConnected: true, Disconnecting: false }))
                        return; }

                // The timer interval is capped at int.MaxValue milliseconds, about 24.8 days, so a
                // longer pause fires early and is rearmed here for the remaining time.
                if (armed.Deadline > DateTime.UtcNow)
                {
                    ArmSkip(armed.Device, armed.Deadline);
                    return;
                }

                Resume();
                CheckScheduler(false, false, nameof(OnSkipExpired));
            }
        }

        /// <summary>
        /// Each arm increments skipGeneration, so bindings captured before it compare as different.
        /// The interval is the time left clamped to 1..int.MaxValue ms: a deadline 30 minutes away
        /// gives 1,800,000 ms, and a deadline already past gives 1 ms.
        /// </summary>
        private void ArmSkip(ulong address, DateTime deadline)
        {
            long generation = ++skipGeneration;
            SkipArm armed = new(generation, deadline, address);
            activeSkip = armed;

            EnsureSkipScheduleRestartTimer();
            skipScheduleRestartTimer!.Stop();
            AttachSkipExpiry(armed);

            skipScheduleRestartTimer.Interval = Math.Clamp(
                (deadline - DateTime.UtcNow).TotalMilliseconds,
                1,
                int.MaxValue);
            skipScheduleRestartTimer.Start();
        }

        /// <summary>
        /// Clears the arm record and stops the timer; the timer may already be disposed during
        /// shutdown, so ObjectDisposedException is swallowed.
        /// </summary>
        private void DisarmSkip()
        {
            activeSkip = null;
            try
            {
                skipScheduleRestartTimer?.Stop();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// After recreation the owned hold tick is reattached so an existing ownership keeps
        /// receiving hold-end callbacks.
        /// </summary>
        private void EnsureScheduleFinishedTimer()
        {
            if (scheduleFinishedTimer == null)
            {
                scheduleFinishedTimer = new Timer(TimeSpan.FromHours(1));
                scheduleFinishedTimer.AutoReset = false;
                AttachOwnedHoldTick();
            }
        }
        /// <summary>
        /// Pads and defaults the per-percent profile and saves general settings only when something
        /// changed.
        /// </summary>
        public void Init()
        {
            if (InitializePowerProfileIfNew())
            {
                settingsManager!.SaveSettings(vars.GeneralSettings);
            }
        }


        /// <summary>
        /// Takes over scheduling for a confirmed device. It detaches earlier tick handlers, resets
        /// the skip and rearms it from that device's stored pause, releases any hold engaged for a
        /// different device, acquires a ticket, wires the battery and hold timers to ticket-bound
        /// handlers, then evaluates if the ticket still owns the engine.
        /// </summary>
        public SchedulerOwnership.Ticket BeginOwnedSchedule(ulong confirmedAddress)
        {
            lock (checkSchedulerLock)
            {
                DetachOwnedTicks();
                DisarmSkip();

                if (SchedulerSkipRules.ActivePause(vars.settings, confirmedAddress, DateTime.UtcNow) is { } skip)
                {
                    ArmSkip(confirmedAddress, skip);
                }

                // A device change releases the previous device's hold before taking ownership.
                if (engagedDevice is { } priorDevice && priorDevice != confirmedAddress)
                {
                    StopHoldTimer();
                    armedHoldEnd = null;
                    // An empty state (inactive, no one-time flag, no target, no level) so the new
                    // device does not inherit the previous engagement.
                    ApplyHold(new(false, false, null, null));
                }
                SchedulerOwnership.Ticket ticket = ownership.Acquire(confirmedAddress);
                ownedBatteryTick = (_, _) => OwnedBatteryTick(ticket);
                ownedHoldTick = (_, _) => OwnedHoldTick(ticket);
                AttachOwnedHoldTick();
                // 10,000 ms with AutoReset, so the owned battery tick repeats every ten seconds
                // until release or dispose.
                batteryCheckTimer.Interval = 10000;
                batteryCheckTimer.Elapsed += ownedBatteryTick;
                batteryCheckTimer.AutoReset = true;
                batteryCheckTimer.Start();

                // Evaluate only while this tenant still owns the engine: ownership can move between Acquire and this check.
                if (MayOwn(ticket))
                {
                    CheckScheduler(false, false, "SchedulerEngine.BeginOwnedSchedule");
                }
                return ticket;
            }
        }

        /// <summary>
        /// Returns false without side effects when the ticket is not the current one. Otherwise it
        /// stops all timer-driven work and clears held requests; hold fields such as
        /// vars.chargingSchedulerActive are left as they are.
        /// </summary>
        public bool ReleaseOwnership(SchedulerOwnership.Ticket ticket)
        {
            lock (checkSchedulerLock)
            {
                if (!ownership.Release(ticket)) return false;
                adaptiveTiming.Interrupt();
                try { batteryCheckTimer.Stop(); } catch (ObjectDisposedException) { }
                DetachOwnedTicks();
                StopHoldTimer();
                DisarmSkip();
                armedHoldEnd = null;
                pendingUpdated = pendingForcedStart = false;
                return true;
            }
        }

        /// <summary>
        /// Clears a stored pause for the live device. It fails when disposed, when no device is
        /// connected or when vars.settings belongs to another address. The in-memory pause is
        /// cleared only after the save succeeds, so a failed save leaves everything unchanged. The
        /// skip timer is disarmed even when no pause was stored, and ChargingSchedulerEnabled is
        /// never touched.
        /// </summary>
        public bool Resume()
        {
            lock (checkSchedulerLock)
            {
                DeviceSettingsStructure? settings = vars.settings;
                ulong address = CurrentDeviceAddress;
                if (disposed || address == 0 || settings?.DeviceAddress != address)
                {
                    return false;
                }
                if (settings.SchedulerPauseUntil is { } observedPause)
                {
                    if (!settingsManager!.TrySaveSchedulerPause(
                        address,
                        observedPause,
                        null,
                        false))
                    {
                        return false;
                    }
                    settings.SchedulerPauseUntil = null;
                }
                DisarmSkip();
                return true;
            }
        }

        /// <summary>
        /// The checks and Resume run under the lock; the evaluation runs after the lock is released
        /// and takes it again inside CheckScheduler.
        /// </summary>
        internal bool TryResumeShownSkip(SchedulerResumeBinding shown)
        {
            lock (checkSchedulerLock)
            {
                ControlEngine? controls = App.ControlEngine;
                if (disposed
                    || !ReferenceEquals(App.SchedulerEngine, this)
                    || controls?.CanUseSchedulerControls != true
                    || !SchedulerResumeRules.IsStillShown(
                        shown,
                        CaptureResumeBinding(controls)))
                {
                    return false;
                }
                if (!Resume())
                {
                    return false;
                }
            }
            CheckScheduler(false, false, nameof(TryResumeShownSkip));
            return true;
        }

        /// <summary>
        /// A plain stop does not preserve the pinned one-time row.
        /// </summary>
        public void Stop()
        {
            StopScheduler(false);
        }

        /// <summary>
        /// Stops the current occurrence. When the scheduler is enabled it saves a pause until the
        /// hold end of the live occurrence, or for one day when none is pending, and arms the skip
        /// timer; otherwise it only resumes. It then ends the hold and, unless preserving, reloads
        /// the week schedule from disk. The event and the reevaluation happen outside the lock.
        /// </summary>
        private bool StopScheduler(bool preservePinnedOneTime)
        {
            lock (checkSchedulerLock)
            {
                DeviceSettingsStructure? settings = vars.settings;
                ulong address = CurrentDeviceAddress;
                if (disposed || address == 0 || settings?.DeviceAddress != address)
                {
                    return false;
                }
                // Stopping pauses the scheduler until the live schedule's hold ends, or for a day when none is pending
                if (settings.ChargingSchedulerEnabled)
                {
                    // For example, a live occurrence at 07:00 UTC pauses until HoldEnd(07:00,
                    // grace), while with nothing pending the pause lasts 24 hours from now.
                    DateTime resumeAt = nextScheduleAt is { } live
                        ? DesktopChargingPolicy.HoldEnd(
                            live,
                            GraceSeconds())
                        : DateTime.UtcNow.AddDays(1);
                    if (!settingsManager!.TrySaveSchedulerPause(
                        address,
                        settings.SchedulerPauseUntil,
                        resumeAt,
                        !preservePinnedOneTime))
                    {
                        return false;
                    }
                    settings.SchedulerPauseUntil = resumeAt;
                    ArmSkip(address, resumeAt);
                }
                else
                {
                    Resume();
                }

                adaptiveTiming.Interrupt();
                // SchedulerHold.Stopped derives the stopped state from the current hold, and
                // ApplyHold writes it into the shared fields.
                ApplyHold(SchedulerHold.Stopped(CurrentHold()));
                armedHoldEnd = null;
                StopHoldTimer();
                if (!preservePinnedOneTime)
                {
                    // Per-device disk copy, not the cross-device vars.settings whose array belongs
                    // to whichever device last loaded settings.
                    settings.WeekScheduleArray = settingsManager!.LoadSettingsReadOnly(address).WeekScheduleArray;
                }
            }
            OnSchedulerStopped?.Invoke();
            CheckScheduler(false, false, nameof(Stop));
            return true;
        }

        /// <summary>
        /// Called after the new limit has been stored in vars.settings.ChargeLimit; a mismatch
        /// means that value changed again. If the scheduler is enabled and the occurrence is
        /// running, due or inside its base window, the occurrence is stopped with its one-time pin
        /// preserved. The next row's base update is attempted in either case. Example: 80 to 70
        /// while active gives OccurrenceSkipped, with BaseUpdated true when the row's base differed
        /// and 70 is below its top-up.
        /// </summary>
        public ManualLimitCommitResult CommitManualChargeLimit(int previousLimit, int newLimit)
        {
            if (disposed
                || previousLimit == newLimit
                || !DesktopChargingPolicy.IsAcceptableManualLimit(newLimit))
            {
                return new ManualLimitCommitResult(ManualLimitCommitOutcome.NoChange, false);
            }

            // Guards against acting on a value that has already been overwritten.
            if (vars.settings.ChargeLimit != newLimit)
            {
                return new ManualLimitCommitResult(ManualLimitCommitOutcome.StateMismatch, false);
            }

            // A manual change during a running or imminent schedule skips that occurrence.
            bool occurrenceSkipped = vars.settings.ChargingSchedulerEnabled
                && (vars.chargingSchedulerActive
                    || IsDueToStart()
                    || IsInBaseEnforcementWindow());
            if (occurrenceSkipped)
            {
                // A failed stop (disposed, no device or failed pause save) downgrades the result
                // to EvaluationRequired.
                occurrenceSkipped = StopScheduler(true);
            }
            bool baseUpdated = UpdateNextScheduleBase(newLimit);
            return new ManualLimitCommitResult(
                occurrenceSkipped
                    ? ManualLimitCommitOutcome.OccurrenceSkipped
                    : ManualLimitCommitOutcome.EvaluationRequired,
                baseUpdated);
        }

        /// <summary>
        /// True when the next occurrence should begin its top-up now. It is false with no
        /// occurrence, an active hold, a pause, an occurrence already retired for this device, no
        /// confirmed percent, or a percent at or above the top-up level. Otherwise the policy
        /// compares the seconds left with the estimated charge time, buffer and grace; for example,
        /// 40% toward 80% weighs the estimate for those 40 percent against the time until the
        /// occurrence.
        /// </summary>
        private bool IsDueToStart()
        {
            lock (checkSchedulerLock)
            {
                if (!nextScheduleAt.HasValue || vars.chargingSchedulerActive || IsManuallySkipped)
                    return false;
                DateTime scheduleTime = nextScheduleAt.Value;
                if (CurrentFinishedTarget()?.Equals(scheduleTime) == true)
                    return false;
                if (batteryEngine.TryGetCurrentPercent(out uint batteryPercentage)
                    && batteryPercentage < NextTopUpLevel)
                {
                    return DesktopChargingPolicy.ShouldStartTopUp(
                        (scheduleTime - DateTime.UtcNow).TotalSeconds,
                        GetChargeTimeBetweenLevels((int)batteryPercentage, NextTopUpLevel),
                        EstimationBufferSeconds(),
                        GraceSeconds());
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the configured buffer from the live device settings.
        /// </summary>
        private int EstimationBufferSeconds() =>
            EstimationBufferSeconds(vars.settings.SchedulerEstimationBuffer);

        /// <summary>
        /// Resolved configured buffer plus the learned offset: a resolved buffer of 600 with an
        /// offset of -120 gives 480 seconds.
        /// </summary>
        internal int EstimationBufferSeconds(int configuredBufferSeconds) =>
            DesktopChargingPolicy.ResolveEstimationBufferSeconds(configuredBufferSeconds)
            + adaptiveStartOffsetSeconds;

        private int GraceSeconds() =>
            DesktopChargingPolicy.ResolveGraceSeconds(vars.settings.SchedulerGraceTime);


        /// <summary>
        /// Writes a manual limit into the next row's base. GetNextSchedule also refreshes the
        /// next-schedule snapshot as a side effect. The update is rejected when there is no row or
        /// occurrence, when the base is unchanged, or when the limit is not below the row's top-up;
        /// with top-up 80, a limit of 70 is saved and 85 is rejected.
        /// </summary>
        private bool UpdateNextScheduleBase(int newLimit)
        {
            lock (checkSchedulerLock)
            {
                DeviceSettingsStructure.ScheduleTimeStructure? schedule =
                    GetNextSchedule(DateTime.UtcNow, out DeviceSettingsStructure? deviceSettings);
                if (schedule == null || deviceSettings == null || !nextScheduleAt.HasValue
                    || schedule.BaseLimit == newLimit)
                {
                    return false;
                }
                if (newLimit >= schedule.TopupLevel)
                {
                    return false;
                }

                schedule.BaseLimit = newLimit;
                settingsManager!.SaveSettings(deviceSettings);
                // The row belongs to the disk copy, so the saved week array is mirrored into the
                // live settings to keep both in step.
                vars.settings.WeekScheduleArray = deviceSettings.WeekScheduleArray;
                // Refresh the precomputed effective base without changing when
                // the occurrence fires.
                SetNextSchedule(schedule, nextScheduleAt, NextTopUpLevel);
                return true;
            }
        }

        /// <summary>
        /// Repeating battery tick: evaluates only while the ticket still owns the engine and the
        /// scheduler is enabled.
        /// </summary>
        private void OwnedBatteryTick(SchedulerOwnership.Ticket ticket)
        {
            lock (checkSchedulerLock)
            {
                if (!MayOwn(ticket))
                    return;
                if (vars.settings.ChargingSchedulerEnabled)
                    CheckScheduler(false, false, nameof(OwnedBatteryTick));
            }
        }

        /// <summary>
        /// Hold-end tick: evaluates while the ticket still owns the engine; the evaluation decides
        /// whether the hold has ended.
        /// </summary>
        private void OwnedHoldTick(SchedulerOwnership.Ticket ticket)
        {
            lock (checkSchedulerLock)
                if (MayOwn(ticket))
                    CheckScheduler(false, false, nameof(OwnedHoldTick));
        }

        /// <summary>
        /// A ticket may act only while the engine is not disposed and the ownership accepts it for
        /// the live address.
        /// </summary>
        private bool MayOwn(SchedulerOwnership.Ticket ticket)
            => !disposed && ownership.MayAct(ticket, ble?.currentDeviceAddress ?? 0);

        /// <summary>
        /// Removing before adding keeps a single subscription however often this runs.
        /// </summary>
        private void AttachOwnedHoldTick()
        {
            if (ownedHoldTick is null || scheduleFinishedTimer is null)
                return;
            scheduleFinishedTimer.Elapsed -= ownedHoldTick;
            scheduleFinishedTimer.Elapsed += ownedHoldTick;
        }

        /// <summary>
        /// Detaches the stored tick lambdas, ignoring timers that are already disposed, then
        /// forgets them so later attaches start clean.
        /// </summary>
        private void DetachOwnedTicks()
        {
            try
            {
                if (ownedBatteryTick is not null)
                    batteryCheckTimer.Elapsed -= ownedBatteryTick;
                if (ownedHoldTick is not null && scheduleFinishedTimer is not null)
                    scheduleFinishedTimer.Elapsed -= ownedHoldTick;
            }
            catch (ObjectDisposedException)
            {
            }

            ownedBatteryTick = null;
            ownedHoldTick = null;
        }

        // A retirement is current only for the address it retired under: starting another
        // device would otherwise inherit it and skip that device's floor.
        private DateTime? CurrentFinishedTarget()
            => DesktopChargingPolicy.FinishedTargetForDevice(
                finishedTarget,
                finishedDevice,
                ble?.currentDeviceAddress ?? 0);

        /// <summary>
        /// Alias for Dispose.
        /// </summary>
        public void Destroy()
        {
            Dispose();
        }
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Detaches ticks before disposing the timers so no owned callback is still subscribed; the
        /// two nullable timers are set to null so Ensure methods can tell they are gone. The shared
        /// active flag is cleared so no scheduled hold outlives the engine.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    vars.SettingsUpdated -= OnSettingsUpdated;
                    if (batteryEngine != null)
                    {
                        batteryEngine.PropertyChanged -= BatteryEngine_PropertyChanged;
                    }

                    DetachOwnedTicks();
                    if (batteryCheckTimer != null)
                    {
                        batteryCheckTimer.Stop();
                        batteryCheckTimer.Dispose();
                    }
                    if (scheduleFinishedTimer != null)
                    {
                        scheduleFinishedTimer.Stop();
                        scheduleFinishedTimer.Dispose();
                        scheduleFinishedTimer = null;
                    }
                    if (skipScheduleRestartTimer != null)
                    {
                        skipScheduleRestartTimer.Stop();
                        skipScheduleRestartTimer.Dispose();
                        skipScheduleRestartTimer = null;
                    }
                    vars.chargingSchedulerActive = false;
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Copies BatteryManager's per-percent charge and discharge times into general settings. A
        /// discharge-time change also rewrites every profile duration and resets measurement counts
        /// through InitializePowerProfileIfNew(true); both cases save.
        /// </summary>
        private void OnSettingsUpdated(string propertyName)
        {
            if (propertyName == "CurrentChargeTime" || propertyName == "CurrentDischargeTime")
            {
                vars.GeneralSettings.ChargeTimePerPercent = BatteryManager.CurrentChargeTime;
                vars.GeneralSettings.DischargeTimePerPercent = BatteryManager.CurrentDischargeTime;

                if (propertyName == "CurrentDischargeTime")
                {
                    InitializePowerProfileIfNew(true);
                }
                settingsManager!.SaveSettings(vars.GeneralSettings);
            }
        }

        /// <summary>
        /// Normalizes the first 100 per-percent entries: pads the list to 100, replaces null
        /// entries and fills zero fields. With update set, or when Duration is zero, the duration
        /// becomes ChargeTimePerPercent and the measurement count restarts at zero; a nonzero
        /// duration with count zero becomes count one. Entries past 100 are not touched. Returns
        /// whether anything changed so callers save only then.
        /// </summary>
        private bool InitializePowerProfileIfNew(bool update = false)
        {
            bool stateChanged = false;
            if (vars?.GeneralSettings?.DeviceProfileStruct?.Data == null)
            {
                LoggingHelper.Log("DeviceProfileStruct or Data is null in InitializePowerProfileIfNew");
                return false;
            }
            // For example, a list of 95 entries gains 5 new ones and reports a change.
            while (vars.GeneralSettings.DeviceProfileStruct.Data.Count < 100)
            {
                vars.GeneralSettings.DeviceProfileStruct.Data.Add(new GeneralSettings.ChargeStructure());
                stateChanged = true;
            }

            for (int i = 0; i < 100; i++)
            {
                if (vars.GeneralSettings.DeviceProfileStruct.Data[i] == null)
                {
                    vars.GeneralSettings.DeviceProfileStruct.Data[i] = new GeneralSettings.ChargeStructure();
                    stateChanged = true;
                }

                if (update || vars.GeneralSettings.DeviceProfileStruct.Data[i].Duration == 0)
                {
                    stateChanged = true;
                    vars.GeneralSettings.DeviceProfileStruct.Data[i].Duration = vars.GeneralSettings.ChargeTimePerPercent;
                    vars.GeneralSettings.DeviceProfileStruct.Data[i].MeasurementCount = 0;
                }
                else if (vars.GeneralSettings.DeviceProfileStruct.Data[i].MeasurementCount == 0)
                {
                    stateChanged = true;
                    vars.GeneralSettings.DeviceProfileStruct.Data[i].MeasurementCount = 1;  // migrate pre-EWMA profiles: treat existing durations as established
                }

                if (vars.GeneralSettings.DeviceProfileStruct.Data[i].WattHours == 0)
                {
                    stateChanged = true;
                    // 0.120 Wh per percent is the default energy for an entry with none recorded.
                    vars.GeneralSettings.DeviceProfileStruct.Data[i].WattHours = 0.120d;
                }
                if (vars.GeneralSettings.DeviceProfileStruct.Data[i].Watts == 0)
                {
                    stateChanged = true;
                    vars.GeneralSettings.DeviceProfileStruct.Data[i].Watts = vars.InstantPower;
                }
                if (vars.GeneralSettings.DeviceProfileStruct.Data[i].Amps == 0)
                {
                    stateChanged = true;
                    vars.GeneralSettings.DeviceProfileStruct.Data[i].Amps = vars.InstantAmps;
                }
            }
            DevicePowerProfileInitialized = true;
            return stateChanged;
        }

        /// <summary>
        /// Serializes every evaluation on checkSchedulerLock; the flags and origin pass through
        /// unchanged.
        /// </summary>
        public void CheckScheduler(bool forcedStart = false, bool updated = false, string origin = "")
        {
            lock (checkSchedulerLock)
            {
                EvaluateSchedule(forcedStart, updated, origin);
            }
        }

        // Rechecks after a held battery reading. Enforcement is valid only while
        // the current tenant, binding, and reading all still hold.
        internal bool RecheckAfterBatteryChange(SchedulerOwnership.Ticket ticket, long generation, uint observedPercent)
        {
            lock (checkSchedulerLock)
            {
                // Nothing is evaluated when the ticket, link, settings, sleep state or reading no
                // longer match.
                if (!Current())
                {
                return false;
                }
                // Captured before evaluating, so the comparison below shows whether the evaluation
                // changed the enforced limit. Example: 80 enforced before, while
                // ResolveChargeTarget now gives 60 for the observed 55%, returns true.
                uint enforcedLimit = vars.targetChargeLevel;
                return EvaluateSchedule(
                    false,
                    false,
                    nameof(RecheckAfterBatteryChange),
                    Current) || (
                    Current()
                    && enforcedLimit != ResolveChargeTarget(observedPercent).Limit);
            }

            // Every condition must hold: owning ticket, live undisposed link with the ticket's
            // address and generation, enabled scheduler for that address, system awake and not
            // suspended, and a confirmed reading exactly equal to the observed percent.
            bool Current()
                => MayOwn(ticket)
                   && ble is { IsDisposed: false }
                   && ble.IsCurrentLink(ticket.Address, generation)
                   && vars.settings is { ChargingSchedulerEnabled: true } settings
                   && settings.DeviceAddress == ticket.Address
                   && !vars.SystemIsSleeping
                   && !vars.isSuspended
                   && batteryEngine.TryGetCurrentPercent(out uint reading)
                   && reading == observedPercent;
            }

        /// <summary>
        /// Core evaluation, always called with checkSchedulerLock held. It clears all scheduler
        /// state when the scheduler is disabled, holds the request when no confirmed percent
        /// exists, and otherwise asks SchedulerHold.Evaluate for an outcome. That outcome is
        /// applied only if the optional readingIsCurrent check still passes. Returns true when the
        /// outcome triggered or ended a hold.
        /// </summary>
        private bool EvaluateSchedule(
            bool forcedStart,
            bool updated,
            string origin,
            Func<bool>? readingIsCurrent = null)
        {
            LoggingHelper.LogDebug("CheckScheduler called, Origin: " + origin);
            // never evaluate with a stale reading; a held request runs once a
            // fresh percent-level notification lands
            if (!vars.settings.ChargingSchedulerEnabled)
            {
                // Disabled path: drops the snapshot, occurrence, levels, one-time pins, engagement
                // and hold timer, then reports that there is no next schedule.
                Resume(); // resuming must never turn the scheduler ON
                adaptiveTiming.Interrupt();
                statusSelection = null;
                nextScheduleAt = null;
                activeTopUpLevel = nextBaseLimit = null;
                ClearOneTimeEngagements();
                activeOneTime = false;
                engagedTarget = null;
                armedHoldEnd = null;
                StopHoldTimer();
                vars.chargingSchedulerActive = false;
                // Both held-request flags end up false; the local only carries that false value to
                // pendingUpdated.
                bool pendingEvaluationConsumed;
                pendingForcedStart = pendingEvaluationConsumed = false;
                pendingUpdated = pendingEvaluationConsumed;
                LoggingHelper.LogDebug("CheckScheduler: Scheduler disabled");
                OnNextScheduleUpdated?.Invoke(true);
                return false;
            }
            // Requests are ORed in, so a forced or edited request survives several held calls
            // until a reading arrives.
            if (!batteryEngine.TryGetCurrentPercent(out uint currentBatteryLevelRaw))
            {
                pendingUpdated |= updated;
                pendingForcedStart |= forcedStart;
                LoggingHelper.LogDebug("CheckScheduler held: no confirmed battery percent yet");
                return false;
            }
            // Fold in any request that was held while no reading was available.
            updated |= pendingUpdated;
            forcedStart |= pendingForcedStart;
            LoggingHelper.LogDebug($"CheckScheduler: Proceeding with schedule check - SchedulerEnabled={vars.settings.ChargingSchedulerEnabled}");
            int currentBatteryLevel = (int)currentBatteryLevelRaw;
            DateTime now = DateTime.UtcNow;

            // Compares the retirement's device with the live address on every evaluation.
            if (finishedTarget is { } retired &&
                finishedDevice != (ble?.currentDeviceAddress ?? 0))
            {
                // A retirement belongs to the device it retired under; drop it for any other address.
                finishedTarget = null;
                finishedDevice = null;
            }

            // An expired pause is cleared through Resume, which also disarms the skip timer.
            if (vars.settings.SchedulerPauseUntil is { } pauseEnds)
            {
                // An expired pause resumes the scheduler.
                if (pauseEnds <= now)
                    Resume();
            }

            if (updated)
            {
                // A schedule edit from another surface supersedes any hold end
                // armed against the prior one; the evaluation below re-arms
                // against the current row.
                armedHoldEnd = null;
            }

            // Link generation captured before the occurrence walk; adaptive
            // timing ignores the evaluation if the link changed meanwhile.
            long engagementGeneration = CurrentLinkGeneration;
            // Read-only disk copy for the live device; the same instance supplies the rows and
            // receives expired-row removals in ApplyOutcome.
            DeviceSettingsStructure? deviceSettings = settingsManager!
                .LoadSettingsReadOnly(CurrentDeviceAddress);
            // Taken before Evaluate so adaptive timing can compare the old hold with the outcome.
            SchedulerHold.State previous = CurrentHold();
            int graceSeconds = GraceSeconds();
            // The estimator closure computes seconds from the current level to a requested level,
            // retrying once after profile initialization when the first estimate is zero.
            SchedulerHold.Outcome outcome = SchedulerHold.Evaluate(
                ScheduleRows(deviceSettings),
                previous,
                now,
                currentBatteryLevelRaw,
                graceSeconds,
                EstimationBufferSeconds(),
                CurrentFinishedTarget(),
                IsManuallySkipped,
                forcedStart,
                updated,
                level => SecondsToChargeWithProfileInit(
                    currentBatteryLevel,
                    level,
                    deviceSettings));
            // Checked after the outcome is computed and before any state is written; on failure
            // nothing is applied and the held request flags stay set.
            if (readingIsCurrent is not null && !readingIsCurrent())
            {
                return false;
            }
            // Held requests are consumed only once an outcome will be applied.
            pendingForcedStart = pendingUpdated = false;
            TrackAdaptiveTiming(
                deviceSettings.DeviceAddress,
                engagementGeneration,
                previous,
                outcome,
                now,
                currentBatteryLevelRaw,
                graceSeconds,
                updated);
            ApplyOutcome(outcome, deviceSettings);
            LoggingHelper.LogDebug("CheckScheduler: Method completed");
            // Reports whether the hold started, switched or ended, which RecheckAfterBatteryChange
            // uses to decide if the target moved.
            return outcome.Trigger != SchedulerHold.Trigger.None
                || outcome.Ended != SchedulerHold.Ended.None;
        }

        /// <summary>
        /// Feeds the adaptive offset. Learning stops when there is no device, a pause is active or
        /// the link changed since the evaluation began. An ongoing hold is observed unless the
        /// schedule was edited or the outcome switched targets. A new tracking run starts on a
        /// trigger below the target level for a recurring row or a pinned occurrence; otherwise an
        /// inactive outcome ends tracking.
        /// </summary>
        private void TrackAdaptiveTiming(
            ulong address,
            long generation,
            SchedulerHold.State previous,
            SchedulerHold.Outcome outcome,
            DateTime now,
            uint percent,
            int grace,
            bool scheduleEdited)
        {
            if (address == 0
                || IsManuallySkipped
                || ble?.IsCurrentLink(address, generation) != true)
            {
                adaptiveTiming.Interrupt();
                return;
            }

            if (previous.Active
                && !scheduleEdited
                && outcome.Trigger != SchedulerHold.Trigger.Switch)
            {
                AdjustAdaptiveOffset(
                    adaptiveTiming.Observe(address, generation, percent, now, grace));
            }
            else
            {
                adaptiveTiming.Interrupt();
            }

            if (outcome.Trigger != SchedulerHold.Trigger.None
                && outcome.At is { } isolatedStart
                && percent < outcome.Level
                && (outcome.Row is { OneTime: false } || outcome.Pinned))
            {
                AdjustAdaptiveOffset(adaptiveTiming.Start(
                    address,
                    generation,
                    isolatedStart,
                    outcome.Level,
                    now));
            }
            else if (!outcome.State.Active)
            {
                adaptiveTiming.Interrupt();
            }
        }

        /// <summary>
        /// Applies a learned delta, clamped to the allowed range, and persists only a real change:
        /// an offset of 100 with a delta of +30 becomes 130 unless the clamp caps it.
        /// </summary>
        private void AdjustAdaptiveOffset(int delta)
        {
            if (delta == 0)
            {
                return;
            }

            int updated = SchedulerAdaptiveTiming.ClampOffset(
                adaptiveStartOffsetSeconds + delta);
            if (updated == adaptiveStartOffsetSeconds)
            {
                return;
            }

            adaptiveStartOffsetSeconds = updated;
            appSettings?.TrySetSetting(
                "SchedulerAdaptiveOffsetSeconds",
                updated);
            LoggingHelper.LogDebug($"Scheduler adaptive start offset adjusted to {updated}s");
        }

        /// <summary>
        /// Arms the hold-end timer from the recorded end; does nothing when no end is recorded.
        /// </summary>
        public void FinishScheduledCharge()
        {
            lock (checkSchedulerLock)
            {
                if (armedHoldEnd is { } end)
                {
                    ArmHold(end);
                }
            }
        }

        /// <summary>
        /// Starts the one-shot hold-end timer only while a scheduled hold is active. A running
        /// timer already aimed at the same end is left alone, so repeated calls do not push the
        /// deadline back. A past end gets a 1 ms interval and fires almost at once.
        /// </summary>
        private void ArmHold(DateTime end)
        {
            lock (checkSchedulerLock)
            {
                if (disposed || !vars.chargingSchedulerActive)
                {
                    return;
                }
                try
                {
                    EnsureScheduleFinishedTimer();
                    if (scheduleFinishedTimer!.Enabled && armedHoldEnd == end)
                    {
                        return;
                    }
                    armedHoldEnd = end;
                    scheduleFinishedTimer!.Stop();
                    scheduleFinishedTimer.Interval = Math.Max(1, (end - DateTime.UtcNow).TotalMilliseconds);
                    scheduleFinishedTimer.Start();
                }
                catch (ObjectDisposedException)
                {
                    LoggingHelper.Log("scheduleFinishedTimer was disposed; hold not armed");
                }
            }
        }

        private void StopHoldTimer()
        {
            try
            {
                scheduleFinishedTimer?.Stop();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Packs the shared and private hold fields into the state SchedulerHold works with.
        /// </summary>
        private SchedulerHold.State CurrentHold()
        {
            return new SchedulerHold.State(
                vars.chargingSchedulerActive,
                activeOneTime,
                engagedTarget,
                activeTopUpLevel);
        }

        /// <summary>
        /// Inverse of CurrentHold; the engaged device is recorded only while the hold is active.
        /// </summary>
        private void ApplyHold(SchedulerHold.State state)
        {
            vars.chargingSchedulerActive = state.Active;
            activeOneTime = state.OneTime;
            engagedTarget = state.RecurringTarget;
            activeTopUpLevel = state.Level;
            engagedDevice = state.Active ? (ble?.currentDeviceAddress ?? 0) : null;
        }

        /// <summary>
        /// A zero estimate for an upward charge suggests an unfilled profile, so the profile is
        /// initialized and the estimate retried; settings are saved only if initialization changed
        /// something.
        /// </summary>
        private long SecondsToChargeWithProfileInit(int fromLevel, int toLevel, DeviceSettingsStructure settings)
        {
            long seconds = EstimateChargeTime(fromLevel, toLevel, settings);
            if (seconds <= 0 && fromLevel < toLevel && InitializePowerProfileIfNew())
            {
                settingsManager!.SaveSettings(vars.GeneralSettings);
                seconds = EstimateChargeTime(fromLevel, toLevel, settings);
            }
            return seconds;
        }

        /// <summary>
        /// Applies an outcome in order: hold state, retirement, removal of expired rows,
        /// next-schedule snapshot, end events, trigger events and hold timer, then the
        /// next-schedule event, which reports true when no row remains.
        /// </summary>
        private void ApplyOutcome(SchedulerHold.Outcome outcome, DeviceSettingsStructure deviceSettings)
        {
            ApplyHold(outcome.State);

            if (outcome.Retired is { } retiredAt)
            {
                finishedTarget = retiredAt;
                finishedDevice = ble?.currentDeviceAddress ?? 0;
            }

            // A pinned outcome saves even when no row expired, and the saved week array is
            // mirrored into the live settings.
            if (deviceSettings != null && (outcome.Expired.Count > 0 || outcome.Pinned))
            {
                foreach (var day in deviceSettings.WeekScheduleArray)
                {
                    // Rows are matched by reference, which works because Evaluate received rows
                    // built from this same deviceSettings instance.
                    day?.RemoveAll(row => outcome.Expired.Exists(expired => ReferenceEquals(expired, row)));
                }
                settingsManager!.SaveSettings(deviceSettings);
                vars.settings.WeekScheduleArray = deviceSettings.WeekScheduleArray;
            }

            // Runs after ApplyHold, so the snapshot's top-up-in-progress flag reflects the new
            // hold.
            SetNextSchedule(outcome.Row, outcome.At, outcome.Level);

            if (outcome.Ended == SchedulerHold.Ended.OneTime)
            {
                OnSchedulerTimerFinished?.Invoke();
            }
            else if (outcome.Ended == SchedulerHold.Ended.Recurring)
            {
                RecurringHoldEnded();
            }

            if (outcome.Trigger == SchedulerHold.Trigger.Start)
            {
                var analytics = AnalyticsService.Instance;
                // The analytics key combines the display weekday number and hour, for example
                // schedule_1_7 for a Monday 07:xx occurrence.
                analytics.TrackScheduleTriggered($"schedule_{DayOfNextSchedule}_{TimeOfTheNextSchedule.Hour}", NextTopUpLevel);
            }
            else if (outcome.Trigger == SchedulerHold.Trigger.Switch)
            {
                LoggingHelper.Log($"Scheduler preempts engaged target with upcoming {nextScheduleAt:yyyy-MM-dd HH:mm}");
            }

            if (outcome.Trigger != SchedulerHold.Trigger.None)
            {
                OnSchedulerTriggered?.Invoke();
            }

            // ArmHold ignores the end when the outcome left no active hold.
            if (outcome.HoldEnd is { } end)
            {
                ArmHold(end);
            }
            else
            {
                armedHoldEnd = null;
                StopHoldTimer();
            }
            OnNextScheduleUpdated?.Invoke(outcome.Row == null);
        }

        /// <summary>
        /// Reports completion with the day and hour fields still in place, then raises the same
        /// finished event a one-time end raises.
        /// </summary>
        private void RecurringHoldEnded()
        {
            // End a recurring hold, but leave one-time engagements and pins untouched.
            var analytics = AnalyticsService.Instance;
            analytics.TrackScheduleCompleted($"schedule_{DayOfNextSchedule}_{TimeOfTheNextSchedule.Hour}", true);
            LoggingHelper.Log("Scheduler grace hold is up");
            OnSchedulerTimerFinished?.Invoke();
        }

        /// <summary>
        /// Estimates from the raw chargeLevel to the limit capped at 100, so a limit of 150 is
        /// treated as 100.
        /// </summary>
        public long SecondsToChargeToLevel(uint chargeLimit)
        {
            return GetChargeTimeBetweenLevels((int)batteryEngine.chargeLevel, (int)Math.Min(chargeLimit, 100));
        }

        public long GetTimeToLevel(uint chargeLimit)
        {
            // Legacy name - now returns SECONDS (not minutes), charges from current battery level to chargeLimit
            return SecondsToChargeToLevel(chargeLimit);
        }

        public long GetChargeTimeToLevel(int chargeLimit)
        {
            return SecondsToChargeToLevel((uint)chargeLimit);
        }
        /// <summary>
        /// Uses the live settings' measured profile when they belong to the current link.
        /// </summary>
        public long GetChargeTimeBetweenLevels(int fromLevel, int toLevel)
        {
            return EstimateChargeTime(fromLevel, toLevel, vars.settings);
        }

        /// <summary>
        /// Uses the measured profile when the settings belong to the current link; otherwise it
        /// sums the per-percent durations of indices fromLevel up to toLevel - 1, bounded by 100
        /// and by the list length. From 40 to 43 that is Data[40] + Data[41] + Data[42]; a
        /// fromLevel at or above toLevel gives 0.
        /// </summary>
        private long EstimateChargeTime(
            int fromLevel,
            int toLevel,
            DeviceSettingsStructure? settings)
        {
            if (settings?.DeviceAddress is > 0
                && ble?.IsCurrentLink(settings.DeviceAddress, CurrentLinkGeneration) == true)
            {
                return ChargingProfileEstimate.SecondsBetweenLevels(
                    fromLevel,
                    toLevel,
                    settings.ChargingProfile);
            }
            List<GeneralSettings.ChargeStructure>? profile =
                vars.GeneralSettings?.DeviceProfileStruct?.Data;
            if (profile is null)
            {
                return 0;
            }
            long seconds = 0;
            int boundedEnd = Math.Min(Math.Min(toLevel, 100), profile.Count);
            for (int index = Math.Max(0, fromLevel); index < boundedEnd; index++)
            {
                seconds += profile[index]?.Duration ?? 0;
            }
            return seconds;
        }

        /// <summary>
        /// Percent difference times the per-percent discharge time: 80% down to 50% at 90 s per
        /// percent is 2,700 s; a target above the current level gives a negative result.
        /// </summary>
        public long GetDischargeTimeToLevel(int chargeLimit)
        {
            return ((int)batteryEngine.chargeLevel - chargeLimit) * vars.GeneralSettings.DischargeTimePerPercent;
        }

        /// <summary>
        /// Loads the live device's disk settings into the out parameter even when no percent is
        /// confirmed; in that case it returns null and leaves the snapshot untouched, and otherwise
        /// the selection also refreshes the snapshot.
        /// </summary>
        private DeviceSettingsStructure.ScheduleTimeStructure? GetNextSchedule(DateTime now, out DeviceSettingsStructure deviceSettings)
        {
            deviceSettings = settingsManager!.LoadSettingsReadOnly(CurrentDeviceAddress);
            if (!batteryEngine.TryGetCurrentPercent(out uint batteryPercentage))
            {
                return null;
            }
            DeviceSettingsStructure settings = deviceSettings;
            SchedulerHold.Selection selection = SchedulerHold.Select(
                ScheduleRows(settings),
                now,
                batteryPercentage,
                GraceSeconds(),
                EstimationBufferSeconds(),
                CurrentFinishedTarget(),
                target => EstimateChargeTime(
                    (int)batteryPercentage,
                    target,
                    settings));
            SetNextSchedule(selection.Row, selection.At, selection.Level);
            return selection.Row;
        }

        /// <summary>
        /// Resets every next-schedule field first, so a missing row or time leaves no stale values
        /// behind. It then fills the top-up level, a base resolved against that level, and the
        /// display day and time, and publishes a new snapshot.
        /// </summary>
        private void SetNextSchedule(
            DeviceSettingsStructure.ScheduleTimeStructure? scheduleStructure,
            DateTime? nextSchedule,
            int chargeLevel)
        {
            nextScheduleAt = nextSchedule;
            nextBaseLimit = null;
            NextTopUpLevel = DayOfNextSchedule = -1;
            TimeOfTheNextSchedule = default;
            if (scheduleStructure == null || nextSchedule == null)
            {
                statusSelection = null;
                return;
            }
            DateTime scheduleTime = nextSchedule.Value;
            NextTopUpLevel = chargeLevel;
            nextBaseLimit = scheduleStructure.BaseLimit is { } authoredBase
                ? DesktopChargingPolicy.ResolveBaseLimit(authoredBase, NextTopUpLevel)
                : null;
            DateTime displayTime = DesktopChargingPolicy.ScheduleDisplayTime(scheduleTime);
            DayOfNextSchedule = (int)displayTime.DayOfWeek;
            TimeOfTheNextSchedule = TimeOnly.FromDateTime(displayTime);
            // The snapshot counts as in progress when the active hold is for this device and level
            // and either targets this exact time, or comes from a one-time row whose pinned
            // occurrence reads back as this time.
            bool activeMatch = vars.chargingSchedulerActive
                && engagedDevice == CurrentDeviceAddress && activeTopUpLevel == chargeLevel
                && (engagedTarget == scheduleTime
                    || (activeOneTime
                        && scheduleStructure.OneTime
                        && scheduleStructure.EngagedOccurrence is { } engaged
                        && DesktopChargingPolicy.ReadPinnedScheduleTime(
                            engaged,
                            scheduleTime) == scheduleTime));
            statusSelection = new StatusSelection(
                CurrentDeviceAddress,
                CurrentLinkGeneration,
                new ChargingStatusOccurrence(scheduleTime, NextTopUpLevel, nextBaseLimit),
                activeMatch);
        }

        /// <summary>
        /// Flattens at most seven day lists into (weekday index, row) pairs, skipping null days and
        /// null rows; the pairs keep the original row objects.
        /// </summary>
        private static List<(int Weekday, DeviceSettingsStructure.ScheduleTimeStructure Row)> ScheduleRows(
            DeviceSettingsStructure? deviceSettings)
        {
            List<(int Weekday, DeviceSettingsStructure.ScheduleTimeStructure Row)> rows = [];
            if (deviceSettings?.WeekScheduleArray == null)
            {
                return rows;
            }
            for (int weekday = 0; weekday < Math.Min(7, deviceSettings.WeekScheduleArray.Length); weekday++)
            {
                var day = deviceSettings.WeekScheduleArray[weekday];
                if (day == null)
                {
                    continue;
                }
                foreach (var row in day)
                {
                    if (row != null)
                    {
                        rows.Add((weekday, row));
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Clears the pinned occurrence of every one-time row in the live device's disk copy,
        /// saving and mirroring the week array only when at least one pin was cleared.
        /// </summary>
        private void ClearOneTimeEngagements()
        {
            // Fresh from disk: BatteryEngine flushes per-device settings to that
            // device's file, so the shared vars.settings array may belong to
            // another device and must not be mutated here.
            DeviceSettingsStructure? disk =
                settingsManager!.LoadSettingsReadOnly(CurrentDeviceAddress);
            if (disk?.WeekScheduleArray == null)
            {
                return;
            }
            bool changed = false;
            foreach (var day in disk.WeekScheduleArray)
            {
                if (day == null)
                {
                    continue;
                }
                foreach (var row in day)
                {
                    if (row.OneTime && row.EngagedOccurrence is not null)
                    {
                        row.EngagedOccurrence = null;
                        changed = true;
                    }
                }
            }
            if (!changed)
            {
                return;
            }
            settingsManager!.SaveSettings(disk);
            vars.settings.WeekScheduleArray = disk.WeekScheduleArray;
        }

        // Level outliers found (and charts polarized) in April 2022
        private void LevelOutliers()
        {
            GeneralSettings deviceProfile = vars.GeneralSettings;
            for (int i = 1; i < (deviceProfile.DeviceProfileStruct.Data.Count - 1); i++)
            {
                double wattsBefore = deviceProfile.DeviceProfileStruct.Data[i - 1].Watts;
                double wattsAfter = deviceProfile.DeviceProfileStruct.Data[i + 1].Watts;
                double wattsCurrent = deviceProfile.DeviceProfileStruct.Data[i].Watts;
                if (wattsCurrent > 100 || wattsCurrent <= 0)
                {
                    if (wattsBefore > 0 && wattsAfter > 0)
                    {
                        // Replaces the outlier by the avg between the surrounding levels
                        deviceProfile.DeviceProfileStruct.Data[i].Watts = (wattsBefore + wattsAfter) / 2;
                        deviceProfile.DeviceProfileStruct.Data[i].Volts = deviceProfile.DeviceProfileStruct.Data[i - 1].Volts + 0.1;
                        deviceProfile.DeviceProfileStruct.Data[i].Amps = deviceProfile.DeviceProfileStruct.Data[i - 1].Amps;
                        deviceProfile.DeviceProfileStruct.Data[i].WattHours = deviceProfile.DeviceProfileStruct.Data[i - 1].WattHours;
                        deviceProfile.DeviceProfileStruct.Data[i].Duration = deviceProfile.DeviceProfileStruct.Data[i - 1].Duration;
                        deviceProfile.DeviceProfileStruct.Data[i].Temperature = deviceProfile.DeviceProfileStruct.Data[i - 1].Temperature;
                    }
                }
            }
        }

        /// <summary>
        /// Resets the measured charging profile for one device and link under the profile gate. It
        /// fails when disposed, when the link changed or when the live settings are for another
        /// device; the settings manager receives the expected profile and decides whether the reset
        /// happens.
        /// </summary>
        internal bool ResetMeasuredChargingProfile(
            ulong address,
            long generation,
            JToken? expected)
        {
            lock (chargingProfileResetGate)
            {
                DeviceSettingsStructure? current = vars.settings;
                if (disposed
                    || ble?.IsCurrentLink(address, generation) != true
                    || current?.DeviceAddress != address)
                {
                    return false;
                }
                if (!settingsManager!.TryResetChargingProfile(
                    address,
                    expected,
                    out long revision))
                {
                    return false;
                }
                vars.ChargingProfileRecorder.Reset();
                // Apply the reset to the live settings only if they still belong to this device.
                if (ReferenceEquals(vars.settings, current)
                    && ble.IsCurrentLink(address, generation))
                {
                    current.ChargingProfile = [];
                    current.ChargingProfileRevision = revision;
                }
                return true;
            }
        }

        /// <summary>
        /// The recorder decides whether this level change forms a valid step, given the connection
        /// state, link generation, sleep state and heartbeat interval. Valid steps are persisted
        /// only for a nonzero address, and the live profile is replaced only when the live settings
        /// belong to that address; failures are logged and skipped.
        /// </summary>
        private void RecordChargingProfileStep(int batteryLevel, bool charging)
        {
            lock (chargingProfileResetGate)
            {
                if (disposed || settingsManager is null)
                {
                    return;
                }
                try
                {
                    ulong address = ble?.currentDeviceAddress ?? 0;
                    ChargingProfileRecorder.Step? step = vars.ChargingProfileRecorder
                        .OnLevelChanged(
                        batteryLevel,
                        charging,
                        ble?.IsConnected ?? false,
                        address,
                        CurrentLinkGeneration,
                        vars.SystemIsSleeping || vars.isSuspended,
                        DateTime.UtcNow,
                        ble?.HeartbeatIntervalSeconds ?? BleHeartbeatPolicy.DefaultSeconds);
                    if (step is not { } valid || address == 0)
                    {
                        return;
                    }
                    Dictionary<int, ChargingProfileSample>? profile =
                        settingsManager.SaveChargingProfileStep(address, valid);
                    if (profile == null)
                    {
                        return;
                    }
                    DeviceSettingsStructure? live = vars.settings;
                    if (live != null && live.DeviceAddress == address)
                    {
                        live.ChargingProfile = profile;
                    }
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log($"Charging profile step skipped: {ex.Message}");
                }
            }
        }

        private void BatteryEngine_OnBatteryLevelChanged(int batteryLevel)
        {
            // Feed the measured charging profile first: it must capture every
            // connected level change regardless of schedule/profile state.
            RecordChargingProfileStep(batteryLevel, batteryEngine.IsCharging);

            if (disposed || vars?.GeneralSettings?.DeviceProfileStruct?.Data == null || settingsManager == null)
            {
                LoggingHelper.LogDebug("BatteryEngine_OnBatteryLevelChanged: Skipping due to disposed state or null references");
                return;
            }

            // While charging, the time since the previous level change is stored at index
            // batteryLevel - 1: reaching 41% after 95 s updates Data[40]. The first step after
            // charging starts only starts the clock.
            if (BatteryEngine.CurrentPowerState == PowerState.Charging && batteryLevel > 0)
            {
                if (chargeTimerInit)
                {
                    long percentTimeInSeconds = (long)(DateTime.UtcNow - percentStartTime).TotalSeconds;
                    LoggingHelper.LogDebug($"Took {percentTimeInSeconds} seconds to charge from {batteryLevel - 1}% to {batteryLevel}%");
                    GeneralSettings generalSettings = vars.GeneralSettings;
                    if ((batteryLevel - 1) >= 0 && (batteryLevel - 1) < generalSettings.DeviceProfileStruct.Data.Count)
                    {
                        if (generalSettings.DeviceProfileStruct.Data[batteryLevel - 1] == null)
                        {
                            generalSettings.DeviceProfileStruct.Data[batteryLevel - 1] = new GeneralSettings.ChargeStructure();
                        }

                        GeneralSettings.ChargeStructure chargeData = generalSettings.DeviceProfileStruct.Data[batteryLevel - 1];
                        // Energy is average watts times hours: 30 W over 120 s gives 1.0 Wh.
                        double energyWh = vars.AveragePower * (percentTimeInSeconds / 3600.0);
                        if (chargeData.MeasurementCount == 0)
                        {
                            // First measurement -> store the sample as is
                            chargeData.Duration = percentTimeInSeconds;
                            chargeData.WattHours = energyWh;
                            chargeData.Watts = vars.AveragePower;
                            chargeData.Amps = vars.InstantAmps;
                        }
                        else
                        {
                            // Exponentially weighted: 40% new sample, 60% history.
                            chargeData.Duration = (long)((0.4 * percentTimeInSeconds) + (0.6 * chargeData.Duration));
                            chargeData.WattHours = (0.4 * energyWh) + (0.6 * chargeData.WattHours);
                            chargeData.Watts = (0.4 * vars.AveragePower) + (0.6 * chargeData.Watts);
                            chargeData.Amps = (0.4 * vars.InstantAmps) + (0.6 * chargeData.Amps);
                        }
                        chargeData.MeasurementCount++;
                        vars.AverageWhPerPercentage = chargeData.WattHours;
                        LoggingHelper.LogDebug(
                            $"Percent {batteryLevel - 1}%→{batteryLevel}%: sample={percentTimeInSeconds}s @ {vars.AveragePower:F1}W, "
                            + $"stored Duration={chargeData.Duration}s, Watts={chargeData.Watts:F1}W, n={chargeData.MeasurementCount}");
                        LevelOutliers();
                        if (vars.settings != null)
                        {
                            // Non-creating: never writes settings for an address that is not stored.
                            settingsManager.SaveSettingsIfStored(vars.settings);
                        }
                    }
                    else
                    {
                        LoggingHelper.LogDebug($"BatteryEngine_OnBatteryLevelChanged: Battery level {batteryLevel} is out of bounds for DeviceProfileStruct.Data (Count: {generalSettings.DeviceProfileStruct.Data.Count})");
                    }
                }
                // The power average restarts at every charging step, so the next sample averages
                // only its own percent.
                vars.ResetPowerAverage();
                percentStartTime = DateTime.UtcNow;
                chargeTimerInit = true;
            }
            else
            {
                // Any level change while not charging clears the shared active flag and restarts
                // the measurement.
                vars.chargingSchedulerActive = false;
                chargeTimerInit = false;
            }
        }

        private void BatteryEngine_OnBatteryVoltageChanged(float batteryVoltage)
        {
        }


        private void BatteryEngine_OnColdUnplugEvent()
        {
        }
    }
}
