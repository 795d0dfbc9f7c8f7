using ZenbeTro.Common;
using ZenbeTro.CustomControls;
using ZenbeTro.Engines;
using ZenbeTro.Engines.ManualSwitch;
using ZenbeTro.Engines.Passthrough;
using ZenbeTro.Dialogs;
using ZenbeTro.Services;
using ZenbeTro.Services.Fleet;
using ZenbeTro.Helpers;
using ZenbeTro.Settings;
using ZenbeTro.Settings.Structures;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Timer = System.Timers.Timer;

namespace ZenbeTro.Pages
{
    public partial class MainPage : Page, INotifyPropertyChanged
    {
        private readonly BatteryEngine batteryEngine;
        private SettingsManager settingsManager;

        private readonly IScanManager _scanManager;
        private readonly IPageManager _pageManager;
        private readonly IControlManager _controlManager;
        private readonly IDeviceManager _deviceManager;

        private readonly IDeviceScannerStatusHandler _deviceScannerStatusHandler;
        private readonly IEnergyService _energyService;
        private readonly ISchedulerStatusMessageHandler _schedulerStatusMessageHandler;

        private uint batteryChargeLimit;
        private string watts;
        private string amps;
        private string volts;
        private bool busy;
        private string chargingSchedulerStatus;
        private string temporaryPDMode;
        private bool isHalfPowerModeActive;
        private int halfPowerModeDurationSeconds;
        private Timer halfPowerCountdownTimer;
        private double batteryCapacityPercentage;
        private short connectedDeviceRssi;
        private ControlHoldRepeater allowedChargeDropMinusHold;
        private ControlHoldRepeater allowedChargeDropPlusHold;
        private LocalProfileTarget schedulerSummaryTarget;
        private DeviceSettingsStructure offlineSchedulerSummaryProfile;
        private DeviceBinding? pendingDevice;
        private (int Start, int End)? pendingLimitBurst;
        private LocalProfileTarget? pendingLimitTarget;
        private DeviceBinding? pendingLimitDevice;
        private bool pendingAllowedChargeDropEdit;
        private DateTime? chargeEditsStartedUtc;
        private BluetoothEngine subscribedBluetoothEngine;
        private BluetoothEngine.StatMessageReceivedHandler subscribedStatHandler;
        private Window fleetHostWindow;
        /// <summary>
        /// The limit range is 5 to 100 percent.
        /// </summary>
        private const int ChargeLimitMinimum = 5;
        private const int ChargeLimitMaximum = 100;
        private OfflineDropRow? _offlineDropRow;
        private AllowedChargeDropCapture? _allowedChargeDropHold;
        private (AllowedChargeDropCapture Capture, int Value)? _pendingOfflineDrop;
        private bool? _compactTilesStacked;
        private const double LimitRowLandscapeShift = 12;
        private const double LimitRowLandscapeLift = -28;
        private const double HeroLandscapeDrop = 3;
        private const double ControlFontScaleFactor = 1.1;
        private const double ChargeLimitValueMinWidth = 74;
        private const double ChargeLimitValueReferenceFontSize = 35.2;
        private const double PaneVerticalInset = 12;
        private const double PortraitBatteryTopMargin = 20;
        private const double LandscapeBatteryArtAspect = 2.029;
        private const double PortraitBatteryTrackAspect = 1.6;

        // False once the effective limit is unknowable for the shown path (nothing
        // connected, no remembered profile yet) — the label then stops pretending with
        // the last value in memory.
        private bool _chargeLimitKnown;

        // The ring's live drag value; while set, the label shows it instead of the limit.
        private int? _liveEditLimit;

        // The gesture in progress on the ring: the profile it edits, the connected engine
        // (if any) and the limit it started from.
        private ChargeLimitGesture? _limitGesture;
        // The manual-limit prompt captured when the ring gesture began.
        private ManualLimitPromptCapture? _gestureManualPrompt;

        // The manual-limit prompt captured by the first step of the pending limit burst.
        private ManualLimitPromptCapture? _pendingManualPrompt;

        private SchedulerResumeBinding? chargingStatusPress;
        private Point chargingStatusPressPoint;
        private bool chargingStatusPressOnSlides;
        private bool chargingStatusPressed;
        private DispatcherTimer chargingStatusSlideTimer;
        private SchedulerResumeBinding? chargingStatusSlides;
        private bool showingTopUpCountdown;
        private LocalProfileTarget compactCardProfile;
        private LocalProfileTarget compactOrderProfile;
        private Border compactPressed;
        private TouchDevice compactTouch;
        private const double CompactTouchDragDistance = 8;
        private Point compactPressPoint;
        private bool compactDragging;
        private string compactDraggedId;
        private string compactHeldPowerSlot;
        private Rect compactDropBounds;
        private bool compactPreviewSwap;

        private ControlEngineDebugView controlDebugPanel;
        private MainWindow controlDebugShell;
        private Point? controlHeaderPress;
        private long lastHeaderTap;
        private int controlHeaderTaps;

        private HardwareWarningLink? hardwareWarningDismissedOn;
        private BluetoothEngine hardwareWarningBluetooth;

        // Set while a manual-limit prompt is pending; the limit controls stay gated meanwhile.
        private bool manualLimitPromptPending;
        private int manualLimitPromptEpoch;
        private Window manualLimitPromptWindow;

        private ManualSwitchBinding renderedManualSwitch;

        private bool manualPowerInFlight;

        private bool passthroughChangeInFlight;
        private PassthroughChangeResult passthroughLastChange;

        private PassthroughCardBinding? passthroughBinding;
        private BluetoothEngine _identityBluetoothEngine;

        private bool animateSchedulerNotice;
        private bool animateSchedulerResume;
        private const double SchedulerResumeCompactWidth = 360;
        private int chargingStatusRefreshQueued;
        private int schedulerStatusRefreshQueued;

        // The label keeps its width for "100%", so the beside layout never reflows; the
        // effective limit shows with a placeholder until the device (or the profile) has
        // answered, and never for a device that is gone.
        public string ChargeLimitText => _liveEditLimit is int live
            ? $"{live}%"
            : _chargeLimitKnown ? $"{batteryChargeLimit}%" : "--";

        // What a limit edit would change right now: the connected device while it is
        // linked, otherwise the remembered local profile (fresh defaults persist once
        // the user edits them).
        private (LocalProfileView View, int? Limit) ResolveMainChargeLimit()
        {
            var view = OfflineLocalProfileAccess.ReadLocalProfile(settingsManager, App.JsonSettingsManager);
            return (view, MainChargeLimitPolicy.DisplayFor(
                view.Target.Source, view.ChargeLimit, App.JsonSettingsManager?.Settings?.OfflineChargeLimit));
        }

        private bool IsMainChargeLimitEditable()
        {
            var (view, limit) = ResolveMainChargeLimit();
            return limit is not null && MainChargeLimitPolicy.IsEditable(view.Target.Source);
        }

        private void HydrateChargeLimitDisplay()
        {
            // While a burst is pending, the label shows the edit in progress. Hydrating now would
            // snap it back to the stored value before the commit.
            if (pendingLimitBurst is not null) return; // a rapid burst owns the display
            var (_, limit) = ResolveMainChargeLimit();
            _chargeLimitKnown = limit is not null;
            // An unknown limit leaves the old number in memory, but _chargeLimitKnown set to false
            // hides it behind "--".
            if (limit is int live) batteryChargeLimit = (uint)live;
            NotifyPropertyChanged(nameof(BatteryChargeLimit));
            NotifyPropertyChanged(nameof(ChargeLimitText));
            ApplyMainChargeLimitGate();
        }

        // The battery ring is editable only on an editable path with no manual-limit prompt
        // pending; the quick controls stay live while a device is connected.
        private void ApplyMainChargeLimitGate()
        {
            // A pending manual-limit prompt locks only the ring. The quick-control row stays
            // enabled whenever a device is connected, even on a path that cannot be edited.
            var editable = IsMainChargeLimitEditable() && !manualLimitPromptPending;
            BatteryComponent.IsEnabled = editable;
            QuickControlsRow.IsEnabled = IsDeviceConnected || editable;
            UpdateChargeLimitButtons();
        }

        // The - and + buttons follow the ring's gate. Offline they stop at 5 and
        // ChargeLimitMaximum; connected, a press at a bound still counts (it serves a
        // manual-power prompt or releases the hardware limiter).
        private void UpdateChargeLimitButtons()
        {
            var current = (int)BatteryChargeLimit;
            var editable = IsMainChargeLimitEditable() && !manualLimitPromptPending;
            ChargeLimitMinusButton.IsEnabled = editable && (IsDeviceConnected || current > ChargeLimitMinimum);
            ChargeLimitPlusButton.IsEnabled = editable && (IsDeviceConnected || current < ChargeLimitMaximum);
        }

        // One limit edit. Steps merge into a burst that commits later; the first step
        // captures the profile it edits, the connected device and the manual-limit prompt.
        private void ApplyChargeLimitEdit(int target, bool fromSlider,
            ManualLimitPromptCapture? gestureManual = null, bool capturedGesture = false)
        {
            var (view, limit) = ResolveMainChargeLimit();
            if (limit is null || !MainChargeLimitPolicy.IsEditable(view.Target.Source)) return;

            // The step is measured against the value on display, which during a burst is the last
            // step's target rather than the stored limit.
            var current = (int)BatteryChargeLimit;
            // Slider and button targets follow different rules: buttons are validated against the
            // current value. A no-op target is dropped so it never opens an empty burst.
            if (!(fromSlider
                    ? MainChargeLimitPolicy.IsSliderTarget(target)
                    : MainChargeLimitPolicy.IsButtonTarget(current, target))
                || target == current) return;

            // A drag's manual-limit prompt was captured at the gesture start
            // (capturedGesture); a tap captures it here.
            var firstStep = pendingLimitBurst is null;
            // Steps merge into one (Start, End) range. Only the first step, when no burst is
            // pending, captures the target, the device and the prompt, so later steps cannot
            // redirect a burst already in flight.
            pendingLimitBurst = ChargeLimitStepRules.MergeBurst(pendingLimitBurst, current, target);
            if (firstStep)
            {
                pendingLimitTarget = view.Target;
                pendingLimitDevice = view.Target.Source == LocalProfileSource.Live
                    ? CurrentDeviceBinding() : (DeviceBinding?)null;
                // A drag passes the prompt it captured at gesture start, which may be null.
                // Capturing afresh here would read the state after the drag had already moved the
                // limit.
                _pendingManualPrompt = capturedGesture ? gestureManual : CaptureManualLimitPrompt();
            }
            // The display takes the edit at once, and the commit timer only writes the settled
            // burst. A stale burst is later corrected by HydrateChargeLimitDisplay.
            batteryChargeLimit = (uint)target;
            _chargeLimitKnown = true;
            NotifyPropertyChanged(nameof(BatteryChargeLimit));
            NotifyPropertyChanged(nameof(ChargeLimitText));
            ScheduleChargeActionCommit();

            UpdateChargeLimitButtons();
            UpdateAllowedChargeDropButtons();
        }

        // A touch on the ring's handles starts a gesture: it captures the manual-limit
        // prompt and the profile being edited, or cancels the edit on a path that cannot
        // be edited.
        private void OnBatteryLimitEditBegan()
        {
            var (view, limit) = ResolveMainChargeLimit();
            if (limit is null || !MainChargeLimitPolicy.IsEditable(view.Target.Source))
            {
                BatteryComponent.CancelLimitEdit();
                return;
            }
            // The prompt and the engine are captured at touch-down. Unchanged and commit paths
            // compare against these, so a connection swap during the drag is detected.
            _gestureManualPrompt = CaptureManualLimitPrompt();
            // The engine is recorded only for a connected profile. Offline gestures carry null, so
            // the later reference comparison only matches connected resumes.
            _limitGesture = new ChargeLimitGesture(view.Target,
                view.Target.Source == LocalProfileSource.Live ? App.ControlEngine : null,
                (int)BatteryChargeLimit);
        }

        // The ring owns the cancel: the gesture and its captured prompt go with it.
        private void OnBatteryLimitEditCanceled()
        {
            _limitGesture = null;
            _gestureManualPrompt = null;
        }

        // A touch that never changed the limit. The gesture's own marks are consumed here,
        // gate failures included, so stale data can never revive on a later edit.
        private void OnBatteryLimitPointerUnchanged()
        {
            var gesture = _limitGesture;
            var deferredManual = _gestureManualPrompt;
            // Both captured marks are cleared before any check runs, so an early return on a
            // failed gate still leaves no gesture or prompt behind for a later touch to pick up.
            _limitGesture = null;
            _gestureManualPrompt = null;
            if (gesture is not { } edit) return;
            var view = OfflineLocalProfileAccess.ReadLocalProfile(settingsManager, App.JsonSettingsManager);
            if (!ChargeLimitGestureRules.StillApplies(edit, view.Target, IsDeviceConnected, App.ControlEngine,
                App.GetCurrentDeviceAddressAsULong())) return;

            // The prompt captured at the gesture start is offered if it still applies.
            if (deferredManual is { } settled)
            {
                if (ManualLimitPromptCurrent(settled))
                {
                    QueueManualLimitPrompt(settled);
                    return;
                }
            }

            // Otherwise a connected gesture resumes the limit held by hardware mode, but only
            // on the same profile and the same engine the gesture started on.
            if (edit.Target.Source == LocalProfileSource.Live)
            {
                if (ConnectedChargeLimitCommit.Capture() is { } resume
                    && resume.Target == edit.Target && ReferenceEquals(resume.Engine, edit.ConnectedEngine))
                {
                    ConnectedChargeLimitCommit.ResumeFromHardwareMode(resume);
                }
            }
        }

        private void OnBatteryLimitPreviewChanged(int? value)
        {
            // Repeated preview values are skipped so a drag does not raise a property change per
            // pointer move without a change in value. A null value ends the preview and returns
            // the label to the limit.
            if (value == _liveEditLimit) return;
            _liveEditLimit = value;
            NotifyPropertyChanged(nameof(ChargeLimitText));
        }

        // Commit one settled burst, but only while the captured profile is still the edit
        // target and, for a connected profile, the device the burst was offered for is still
        // the active one. A burst that ended where it started writes nothing: it only offers
        // its prompt or resumes a limit held by hardware mode. Otherwise the destination is
        // written once: onto the connected device, or onto the captured offline profile.
        private bool CommitChargeLimitBurst(
            (int Start, int End) burst, LocalProfileTarget captured, DeviceBinding? device, ManualLimitPromptCapture? prompt)
        {
            // The profile is read again at commit time rather than trusted from the burst start,
            // because the link, the address or the remembered profile can change while the burst
            // settles.
            var current = OfflineLocalProfileAccess.ReadLocalProfile(settingsManager, App.JsonSettingsManager).Target;
            // A connected burst also needs the device binding promised at its first step. With no
            // binding it is always treated as stale, even if the profile target still matches.
            var stillOwned = OfflineLocalProfilePolicy.SameEditTarget(captured, current)
                && (captured.Source != LocalProfileSource.Live
                    || (device is DeviceBinding promised && IsSameActiveDevice(promised)));
            if (!stillOwned)
            {
                LoggingHelper.Log("MainPage: charge limit edit went stale before commit (profile, address or link changed); not applied", "MainPage");
                HydrateChargeLimitDisplay();
                return false;
            }

            // A burst that returns to its start, for example 80 to 85 and back to 80, writes
            // nothing. The display is rehydrated first so the label drops the transient value
            // before any prompt is offered.
            if (burst.Start == burst.End)
            {
                HydrateChargeLimitDisplay();
                if (prompt is { } settled && ManualLimitPromptCurrent(settled))
                {
                    QueueManualLimitPrompt(settled);
                }
                else if (captured.Source == LocalProfileSource.Live
                    && ConnectedChargeLimitCommit.Capture() is { } resume && resume.Target == captured)
                {
                    ConnectedChargeLimitCommit.ResumeFromHardwareMode(resume);
                }
                return false;
            }
            // Live and offline commits have separate gates. Offline writes are checked against
            // both the captured and the current target.
            var result = captured.Source == LocalProfileSource.Live
                ? CommitLiveChargeLimit(burst, captured, prompt)
                : CommitOfflineChargeLimit(captured, current, burst.End);
            UpdateAllowedChargeDropButtons();
            return result;
        }

        private bool CommitLiveChargeLimit(
            (int Start, int End) burst, LocalProfileTarget expected, ManualLimitPromptCapture? prompt)
        {
            // The connected capture must still be for the profile the burst started on, and
            // the manual-mode session captured at burst start must still be in effect.
            if (ConnectedChargeLimitCommit.Capture() is not { } captured || captured.Target != expected)
            {
                HydrateChargeLimitDisplay();
                return false;
            }

            // With a captured prompt, the session it belongs to must still be current. Without
            // one, any manual mode that switched on since the burst started blocks the write.
            if (prompt is { } capturedPrompt
                ? !ManualLimitSessionCurrent(capturedPrompt)
                : captured.Engine.ManualSwitchState().ModeEnabled)
            {
                HydrateChargeLimitDisplay();
                return false;
            }

            // The change is committed now: no unwritten offline value may outlive it.
            saveSettingsTimer.Stop();

            // The return value says whether the limit was adopted; `committed` says whether it was
            // written. A failed write still reports adoption, but the display is rehydrated from
            // the resolved source.
            var adopted = ConnectedChargeLimitCommit.Commit(
                captured, burst.Start, burst.End, _controlManager, out var committed);
            if (!committed)
            {
                HydrateChargeLimitDisplay();
                return adopted;
            }

            if (prompt is { } committedPrompt)
            {
                // The prompt is offered for the limit the burst committed.
                var offered = committedPrompt with { ExpectedLimit = burst.End };
                if (ManualLimitPromptCurrent(offered)) QueueManualLimitPrompt(offered);
            }
            return adopted;
        }

        private bool CommitOfflineChargeLimit(LocalProfileTarget captured, LocalProfileTarget current, int limit)
        {
            // Fresh defaults are written through the JSON settings adoption path, which turns them
            // into a remembered profile. An existing profile is saved with a local timestamp.
            var outcome = captured.Source == LocalProfileSource.FreshDefaults
                ? OfflineLocalProfileAdoption.SaveFreshDefaultChargeLimit(App.JsonSettingsManager, captured, current, limit)
                : settingsManager.SaveOfflineChargeLimit(captured, current, limit, DateTime.Now);
            if (outcome == LocalProfileWriteOutcome.Changed)
            {
                // A saved limit clears Fleet's stop marker for this device.
                FleetController.ClearStopForDevice(captured.Address);
            }
            else if (outcome != LocalProfileWriteOutcome.Unchanged)
                LoggingHelper.Log($"MainPage: offline charge limit not saved ({outcome})", "MainPage");
            // Offline commits always return false and always refresh the drop row and display,
            // whether the save succeeded, was unchanged or failed.
            RefreshOfflineDropRow(true);
            HydrateChargeLimitDisplay();
            return false;
        }

        private ChargingStatusPresentation PresentChargingStatus(string text, out long countdown,
            out SchedulerResumeBinding? binding)
        {
            countdown = 0L;
            binding = null;
            var engine = App.ControlEngine;
            // A disconnect the app asked for counts as not running, so the status shows it as a
            // deliberate state rather than a reconnect in progress.
            var running = engine?.IsRunning == true && !vars.intendedDisconnect;
            var connected = running && App.BluetoothEngine?.IsConnected == true;
            var presentation = ChargingStatusPresentation.FromText(
                ChargingStatusPresentation.ForConnection(text, connected, running && !connected));
            // Offline or reconnecting states return early, with countdown 0 and no slide binding.
            if (!connected) return presentation;
            var manual = engine!.ManualSwitchState();
            // Manual switch mode replaces the whole scheduler presentation, and no countdown is
            // computed.
            if (manual.ModeEnabled)
                return ChargingStatusPresentation.ManualSwitch(manual.PowerOn, manual.PowerKnown);
            var settings = vars.settings;
            var scheduler = App.SchedulerEngine;
            var scheduleEnabled = settings.ChargingSchedulerEnabled;
            var action = CaptureChargingStatusAction();
            var occurrence = action is null ? null : scheduler?.CurrentChargingStatusOccurrence();
            var now = DateTime.UtcNow;
            var currentLevel = batteryEngine.TryGetCurrentPercent(out var percent) ? percent : (uint?)null;
            // The countdown may still be computed when the schedule is not actionable. Actionable
            // only feeds the maintaining-base check and the pause details.
            var actionable = scheduleEnabled && occurrence is not null && vars.chargingSchedulerActive
                && !scheduler.IsManuallySkipped;
            if (occurrence is { } currentOccurrence && currentLevel is uint level)
            {
                // The countdown is the time until the occurrence, less the estimated charge time
                // from the current level to its top-up and the buffer, as the policy combines
                // them.
                var buffer = scheduler.EstimationBufferSeconds(settings.SchedulerEstimationBuffer);
                if (currentOccurrence.IsMaintainingBase(now, level, scheduler.IsManuallySkipped, actionable,
                    settings.SchedulerBaseEnforcementWindow, buffer))
                {
                    countdown = DesktopChargingPolicy.SecondsUntilChargeStarts(
                        (currentOccurrence.At - now).TotalSeconds, scheduler.GetChargeTimeBetweenLevels((int)level, currentOccurrence.TopUp), buffer);
                }
            }
            // A Fleet stop is a charge reason, not a countdown: the status text already says
            // why nothing happens now, so no "Charging in ..." slide is shown beside it.
            if (presentation.Title == "Charging stopped by Fleet"
                || presentation.Title == "Stopping charging via Fleet")
            {
                countdown = 0;
            }
            // A slide binding exists only with a positive countdown, so a Fleet stop or a zero
            // countdown never shows "Charging in ...".
            binding = countdown > 0 ? action : null;
            return presentation.WithPauseDetails(currentLevel, vars.targetChargeLevel, settings.ChargeLimit,
                settings.AllowedChargeDrop, scheduleEnabled, occurrence, countdown > 0, actionable);
        }

        private void RenderChargingStatusSubtitle(string subtitle, long countdown, SchedulerResumeBinding? shown)
        {
            // The binding is shown only if the page is loaded, the card is visible and the binding
            // still matches the action captured now. A binding computed from an older state is
            // dropped.
            var presentShown = IsLoaded && ChargingStatusCard.IsVisible && shown is { } bound
                && CaptureChargingStatusAction() is { } action && bound.Matches(action) ? shown : null;
            // Only the same binding keeps the slide on display; anything else starts over
            // on the subtitle.
            if (!(chargingStatusSlides is { } retained && presentShown is { } incoming
                && retained.Matches(incoming)))
            {
                // A new or missing binding restarts the cycle on the subtitle rather than on the
                // countdown.
                showingTopUpCountdown = false;
            }

            chargingStatusSlides = presentShown;
            var slides = presentShown is not null;
            // Slides animate only when Windows client-area animation is on. Otherwise both lines
            // are shown at once on separate rows.
            var animate = slides && SystemParameters.ClientAreaAnimation;
            // Animated slides own the pointer gesture and keep a fixed height; without
            // animation the countdown sits on the row below the subtitle.
            ControlCardsPanel.SetOwnsPointerGesture(ChargingStatusSlides, animate);
            // A fixed minimum height keeps the card from resizing as the two slides swap in the
            // same row.
            ChargingStatusSlides.MinHeight = animate ? 50 : 0;
            Grid.SetRow(ChargingStatusCountdown, animate ? 0 : 1);
            ChargingStatusSubtitle.Text = subtitle;
            if (slides) ChargingStatusCountdown.Text = ChargingStatusPresentation.TopUpCountdown(countdown);
            // Hidden rather than Collapsed keeps the inactive slide's layout space while it is not
            // on display.
            ChargingStatusCountdown.Visibility = !slides ? Visibility.Collapsed
                : animate && !showingTopUpCountdown ? Visibility.Hidden : Visibility.Visible;
            // An empty subtitle always collapses, even while the slides animate.
            ChargingStatusSubtitle.Visibility = subtitle.Length == 0 ? Visibility.Collapsed
                : animate && showingTopUpCountdown ? Visibility.Hidden : Visibility.Visible;
            if (animate) StartChargingStatusSlides();
            else chargingStatusSlideTimer?.Stop();
        }
        private void StartChargingStatusSlides()
        {
            if (chargingStatusSlideTimer is null)
            {
                // The timer is created once and reused. Background priority keeps slide flips
                // behind input and layout work.
                chargingStatusSlideTimer = new(DispatcherPriority.Background, Dispatcher)
                {
                    Interval = TimeSpan.FromSeconds(3)
                };
                // Each tick flips between the subtitle and the countdown every 3 seconds.
                chargingStatusSlideTimer.Tick += (_, _) => ShowChargingStatusSlide(!showingTopUpCountdown);
            }
            chargingStatusSlideTimer.Start();
        }
        /// <summary>
        /// Clearing the binding and the press along with the timer keeps a later render from
        /// resuming a stale slide or a half-finished press.
        /// </summary>
        private void StopChargingStatusSlides()
        {
            chargingStatusSlideTimer?.Stop();
            chargingStatusSlides = null;
            chargingStatusPress = null;
            showingTopUpCountdown = false;
        }
    }
}
