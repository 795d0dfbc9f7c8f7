/*
 * Drives several parts of the main page: the scheduler resume card, the bound text for power
 * readings, connection and battery health, the compact status tiles, and the allowed-charge-drop
 * editor. The editor works in two modes. With a device attached it writes vars.settings directly
 * and then schedules a save and a commit. With no device it queues the edit against a captured
 * local-profile target and link generation, and writes it only after rereading the profile. Every
 * drop edit follows the same order: capture the context, check that it still applies, step or
 * reset through AllowedChargeDropPolicy, write, then refresh the button states. Refusals and
 * failed commits drop the queued edit and reread the offline row so the display matches what is
 * stored.
 */
using ZenbeTro.Common;
using ZenbeTro.Helpers;
using ZenbeTro.Engines;
using ZenbeTro.Services;
using ZenbeTro.Settings.Structures;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ZenbeTro.Services.Fleet;
using ZenbeTro.Settings;
using ZenbeTro.Engines.Passthrough;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using Path = System.Windows.Shapes.Path;
using Visibility = System.Windows.Visibility;

namespace ZenbeTro.Pages
{
    /// <summary>
    /// Interaction logic for MainPage.xaml
    /// </summary>
    public partial class MainPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Shows the card only when the control engine allows scheduler controls, a status
        /// selection is captured, and SchedulerResumeRules.IsVisible agrees. IsVisible weighs the
        /// scheduler-enabled setting, the skipped binding, the active flag, whether the occurrence
        /// is still ahead and whether the card was dismissed. When hidden, both button tags are
        /// cleared so the click handlers no longer see a binding.
        /// </summary>
        private void RefreshSchedulerResumeCard()
        {
            var control = App.ControlEngine;
            var scheduler = App.SchedulerEngine;
            // The "== true" comparison also covers a null control engine, so shown stays null in
            // that case and the card is hidden.
            var shown = control?.CanUseSchedulerControls == true
                ? scheduler?.CaptureStatusSelection(control)
                : null;
            // Taken once so the future-occurrence check and the countdown passed to
            // SecondsUntilScheduleResumeStarts use the same instant.
            var now = DateTime.UtcNow;
            var visible = shown is { } selection
                && SchedulerResumeRules.IsVisible(
                    vars.settings.ChargingSchedulerEnabled,
                    selection.Binding.Skipped,
                    vars.chargingSchedulerActive,
                    selection.Occurrence.At > now,
                    scheduler.IsResumeCardDismissed(selection.Binding));
            SchedulerResumeCard.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (!visible)
            {
                SchedulerResumeButton.Tag = null;
                SchedulerResumeDismissButton.Tag = null;
                return;
            }

            // Non-null here because visible can only be true after the pattern match on shown
            // succeeded.
            var shownSelection = shown!.Value;
            // The tags carry the displayed binding to the resume and dismiss handlers, which act
            // only when the Tag pattern-matches a SchedulerResumeBinding.
            SchedulerResumeButton.Tag = shownSelection.Binding;
            SchedulerResumeDismissButton.Tag = shownSelection.Binding;

            // Becomes null when the battery read fails; that null is passed on to the countdown
            // calculation and also selects the fixed subtitle below.
            uint? batteryPercent = batteryEngine.TryGetCurrentPercent(out var batteryPercentUint)
                ? batteryPercentUint
                : null;
            var secondsUntilStart = scheduler.SecondsUntilScheduleResumeStarts(
                now,
                shownSelection.Occurrence,
                batteryPercent);

            SchedulerResumeSubtitle.Text = batteryPercent is { } percent
                ? SchedulerResumeRules.Subtitle(
                    shownSelection.Occurrence.TopUp,
                    shownSelection.Occurrence.Base,
                    (int)percent,
                    secondsUntilStart)
                : "Manually stopped • Ready to resume";
        }

        /// <summary>
        /// Below SchedulerResumeCompactWidth the resume button drops to row 1, spans all three
        /// columns, aligns left and gains a top margin. Above it, the button sits in column 2 of
        /// row 0, stretched with a left margin, and the text panel narrows to one column.
        /// </summary>
        private void SchedulerResumeCard_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var compact = e.NewSize.Width < SchedulerResumeCompactWidth;
            Grid.SetRow(SchedulerResumeButton, compact ? 1 : 0);
            Grid.SetColumn(SchedulerResumeButton, compact ? 0 : 2);
            Grid.SetColumnSpan(SchedulerResumeButton, compact ? 3 : 1);
            Grid.SetColumnSpan(SchedulerResumeTextPanel, compact ? 2 : 1);
            SchedulerResumeButton.HorizontalAlignment = compact
                ? HorizontalAlignment.Left
                : HorizontalAlignment.Stretch;
            SchedulerResumeButton.Margin = compact
                ? new Thickness(0, 10, 0, 0)
                : new Thickness(12, 0, 0, 0);
        }

        /// <summary>
        /// When the scheduler engine is missing or the sender's Tag holds no binding (as after the
        /// card was hidden), the handler only refreshes. Otherwise it attempts the resume and
        /// refreshes whatever TryResumeShownSkip reports.
        /// </summary>
        private void SchedulerResumeButton_Click(object sender, RoutedEventArgs e)
        {
            var scheduler = App.SchedulerEngine;
            if (scheduler is not { } engine || sender is not Button { Tag: SchedulerResumeBinding shown })
            {
                RefreshSchedulerResumeCard();
                return;
            }

            engine.TryResumeShownSkip(shown);
            RefreshSchedulerResumeCard();
        }

        /// <summary>
        /// Does nothing, not even a refresh, when the tag holds no binding.
        /// </summary>
        private void SchedulerResumeDismissButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: SchedulerResumeBinding shown })
                DismissSchedulerResume(shown);
        }

        /// <summary>
        /// Shared by the dismiss button and the RegisterDismissibleCard handler in the constructor.
        /// The control engine passed along may be null, and the card is re-evaluated afterwards
        /// either way.
        /// </summary>
        private void DismissSchedulerResume(SchedulerResumeBinding shown)
        {
            App.SchedulerEngine?.TryDismissShownResumeCard(shown, App.ControlEngine);
            RefreshSchedulerResumeCard();
        }

        public string SchedulerInfoText { get; private set; } = string.Empty;
        /// <summary>
        /// The setter raises change notification on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        public uint BatteryChargeLimit 
        { 
            get => batteryChargeLimit; 
            set 
            { 
                batteryChargeLimit = value; 
                NotifyPropertyChanged("BatteryChargeLimit"); 
            } 
        }
        /// <summary>
        /// Appends the unit only while a control engine exists, otherwise returns "--". The setter
        /// stores the raw string without a unit.
        /// </summary>
        public string Watts 
        { 
            get 
            {
                return IsDeviceConnected ? watts + "W" : "--";
            } 
            set 
            { 
                watts = value; 
                NotifyPropertyChanged("Watts"); 
            } 
        }

        /// <summary>
        /// The setter also raises VoltsAmps because that composite text reads this getter.
        /// </summary>
        public string Amps 
        { 
            get 
            {
                return  IsDeviceConnected ? amps + "A" : "--";
            } 
            set 
            { 
                amps = value; 
                NotifyPropertyChanged("Amps"); 
                NotifyPropertyChanged("VoltsAmps"); 
            } 
        }

        public string Volts 
        { 
            get 
            {
                return  IsDeviceConnected ? volts + "V" : "--";
            } 
            set 
            { 
                volts = value; 
                NotifyPropertyChanged("Volts"); 
                NotifyPropertyChanged("VoltsAmps"); 
            } 
        }

        /// <summary>
        /// Connection is judged only by App.ControlEngine being non-null. An RSSI of 0 is left off,
        /// so -60 gives "Connected to\nName\n-60dBm" and 0 gives just two lines. The setter ignores
        /// its value and only raises the change event.
        /// </summary>
        public string ConnectedDevice
        {
            get
            {
                if (App.ControlEngine == null)
                {
                    return "Not connected";
                }
                else
                {            
                    string deviceName = vars.settings.DeviceName;
                    if (ConnectedDeviceRssi != 0)
                    {
                        return $"Connected to\n{deviceName}\n{ConnectedDeviceRssi}dBm";
                    }
                    return "Connected to\n" + deviceName;
                }
            }
            set
            {
                NotifyPropertyChanged("ConnectedDevice");
            }
        }
        /// <summary>
        /// Nearly every drop-editor branch below switches between the settings path and the
        /// offline-profile path on this value.
        /// </summary>
        public bool IsDeviceConnected
        {
            get
            {
                return App.ControlEngine != null;
            }
        }

        /// <summary>
        /// Returns true after showing the warning so the caller can stop. Returns false without any
        /// UI when a device is attached.
        /// </summary>
        private bool ShowNotConnectedWarningIfNeeded()
        {
            if (IsDeviceConnected)
            {
                return false;
            }

            MessageBox.Show(
                NotConnectedWarning,
                "Device not connected",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return true;
        }

        /// <summary>
        /// Built from the Volts and Amps getters, so it reads like "12V/1.5A"; it is empty while
        /// disconnected.
        /// </summary>
        public string VoltsAmps
        {
            get
            {
                return IsDeviceConnected ? Volts + "/" + Amps : "";
            }
        }

        /// <summary>
        /// The last charging status message, reapplied whenever the scheduler status changes or the
        /// control cards refresh.
        /// </summary>
        string chargingStatusMessage = "Connected";

        public string ChargingSchedulerStatus {
            // A null stored status falls back to "Scheduler\nEnabled" or "Scheduler\nDisabled",
            // following the current settings flag.
            get => chargingSchedulerStatus
                ?? "Scheduler\n" + (vars.settings.ChargingSchedulerEnabled ? "Enabled" : "Disabled");
            set
            {
                // Treat empty/whitespace as "no active status" so the getter
                // falls back to the default enabled/disabled text.
                var normalized = string.IsNullOrWhiteSpace(value) ? null : value;
                LoggingHelper.LogDebug($"ChargingSchedulerStatus setter: old='{chargingSchedulerStatus}', new='{normalized}'", "MainPage");
                chargingSchedulerStatus = normalized;
                NotifyPropertyChanged("ChargingSchedulerStatus");
                // Runs after the notification so the notice, the summary and the status
                // presentation all read the normalized value just stored.
                RefreshSchedulerNotice();
                UpdateSchedulerSummary();
                ApplyChargingStatusPresentation(chargingStatusMessage);
            }
        }

        /// <summary>
        /// Visible only while SchedulerInfoText is non-empty; the empty default keeps the section
        /// collapsed.
        /// </summary>
        public Visibility SchedulerSectionVisibility =>
            SchedulerInfoText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Writes through the binding are discarded. The shown value comes from
        /// AllowedChargeDropShown, and edits announce changes by raising this property by name.
        /// </summary>
        public string AllowedChargeDrop
        {
            get => $"{AllowedChargeDropShown}%";
            set { }
        }
        public int AllowedChargeDropValue
        {
            get => AllowedChargeDropShown;
            set { }
        }
        public string BatteryHealthText
        {
            get
            {
                // The negated comparison also catches NaN, so any value that is not positive shows
                // "Calculating...".
                if (!(BatteryCapacityPercentage > 0.0))
                {
                    return "Battery Health\nCalculating...";
                }
                // F0 rounds to a whole number, so 87.6 is shown as "88%".
                return $"Battery Health\n{BatteryCapacityPercentage:F0}%";
            }
        }

        /// <summary>
        /// Besides notifying, the setter refreshes the compact tiles, which only happens once the
        /// page is loaded.
        /// </summary>
        public string PdModeDescription 
        { 
            get => pdModeDescription; 
            set 
            { 
                pdModeDescription = value; 
                NotifyPropertyChanged("PdModeDescription"); 
                RefreshCompactCards();
            } 
        }
        
        private string pdModeDescription = "Basic 5V";
        
        private System.DateTime halfPowerModeStartTime = System.DateTime.MinValue;
        /// <summary>
        /// The setter raises no change event of its own. It recomputes the mode description through
        /// UpdatePdModeDescription, which is what the UI shows.
        /// </summary>
        public string TemporaryPDMode 
        { 
            get => temporaryPDMode; 
            set 
            { 
                temporaryPDMode = value; 
                UpdatePdModeDescription(); 
                LoggingHelper.LogDebug("TemporaryPDMode set to: " + (value ?? "null"));
            } 
        }

        /// <summary>
        /// Raises BatteryHealthText too, because that text is derived from this percentage.
        /// </summary>
        public double BatteryCapacityPercentage
        {
            get => batteryCapacityPercentage;
            set
            {
                batteryCapacityPercentage = value;
                NotifyPropertyChanged("BatteryCapacityPercentage");
                NotifyPropertyChanged("BatteryHealthText");
                RefreshCompactCards();
            }
        }

        /// <summary>
        /// Raises ConnectedDevice too, since that text embeds the RSSI whenever it is non-zero.
        /// </summary>
        public short ConnectedDeviceRssi
        {
            get => connectedDeviceRssi;
            set
            {
                connectedDeviceRssi = value;
                NotifyPropertyChanged("ConnectedDeviceRssi");
                NotifyPropertyChanged("ConnectedDevice");
                RefreshCompactCards();
            }
        }

        /// <summary>
        /// 800 ms interval. A System.Timers.Timer raises Elapsed on a thread-pool thread, not on
        /// the dispatcher.
        /// </summary>
        private System.Timers.Timer saveSettingsTimer = new System.Timers.Timer(800);
        /// <summary>
        /// A 300 ms debounce ticking on the UI thread. Its Tick is wired to
        /// ChargeActionDebounce_Tick in the constructor.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer chargeActionDebounce = new()
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };
        private readonly System.Windows.Threading.DispatcherTimer soundAlarmTileTimer = new()
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        /// <summary>
        /// Created at Background dispatcher priority with a 30-second interval.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer schedulerSummaryTimer = new(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        /// <summary>
        /// The List constructor copies CompactCardDefaults, so reordering this page's list leaves
        /// the defaults untouched.
        /// </summary>
        private List<string> compactCardOrder = new(CompactCardDefaults);

        VariablesSingleton vars = VariablesSingleton.Instance;


        /// <summary>
        /// Stores the injected services before InitializeComponent, then registers three
        /// dismissible cards that pair a card, its close button and a handler keyed by payload
        /// type. It sets DataContext to the page so the XAML binds to these properties, wires the
        /// hold repeaters and layout events, and seeds the readings, charge limit and PD
        /// description before the Loaded and Unloaded handlers are attached.
        /// </summary>
        public MainPage(IPageManager pageManager, IScanManager scanManager, BatteryEngine batteryEngine, IControlManager controlManager, IDeviceManager deviceManager, IDeviceScannerStatusHandler deviceScannerStatusHandler, IEnergyService energyService, SettingsManager settingsManager, ISchedulerStatusMessageHandler schedulerStatusMessage)
        {
            _pageManager = pageManager;
            _scanManager = scanManager;
            this.batteryEngine = batteryEngine;
            _controlManager = controlManager;
            _deviceManager = deviceManager;
            _deviceScannerStatusHandler = deviceScannerStatusHandler;
            _energyService = energyService;
            this.settingsManager = settingsManager;
            _schedulerStatusMessageHandler = schedulerStatusMessage;

            InitializeComponent();
            CardsPanel.RegisterDismissibleCard<HardwareWarningLink>(
                hardwareModeWarning,
                HardwareModeWarningDismissButton,
                DismissHardwareWarning);
            CardsPanel.RegisterDismissibleCard<SchedulerResumeSession>(
                SchedulerInfoCard,
                SchedulerInfoCloseButton,
                DismissSchedulerNotice);
            CardsPanel.RegisterDismissibleCard<SchedulerResumeBinding>(
                SchedulerResumeCard,
                SchedulerResumeDismissButton,
                DismissSchedulerResume);
            // Detaches RefreshFleetControls from the FleetController singleton's Changed event on
            // unload, so the singleton stops holding a delegate to this page.
            Unloaded += (_, _) => ZenbeTro.Services.Fleet.FleetController.Instance.Changed -= RefreshFleetControls;
            DataContext = this;
            chargeActionDebounce.Tick += ChargeActionDebounce_Tick;
            BatteryComponent.BatteryLimitEditBegan += OnBatteryLimitEditBegan;
            BatteryComponent.BatteryLimitEditCanceled += OnBatteryLimitEditCanceled;
            BatteryComponent.BatteryLimitPointerUnchanged += OnBatteryLimitPointerUnchanged;
            BatteryComponent.BatteryLimitPreviewChanged += OnBatteryLimitPreviewChanged;
            // Each hold repeater calls HoldBegin on press, which captures the edit context once.
            // Every repeated step is then validated against the device or profile as it was at
            // press time.
            allowedChargeDropMinusHold = new ControlHoldRepeater(
                AllowedChargeDropMinusButton,
                () => StepAllowedChargeDrop(-1),
                AllowedChargeDropHoldBegin,
                AllowedChargeDropHoldEnd);
            allowedChargeDropPlusHold = new ControlHoldRepeater(
                AllowedChargeDropPlusButton,
                () => StepAllowedChargeDrop(1),
                AllowedChargeDropHoldBegin,
                AllowedChargeDropHoldEnd);
            ControlLayout.SizeChanged += (_, _) => UpdateControlLayoutMetrics();
            // Deferred to Loaded priority on the dispatcher instead of running inline inside the
            // orientation change.
            ControlLayout.OrientationChanged += (_, _) => Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(UpdateControlLayoutMetrics));
            // Zero readings with no payload seed the power display before any energy update
            // arrives.
            EnergyService_ValuesChanged(0, 0, 0, null);
            HydrateChargeLimitDisplay();
            UpdatePdModeDescription();
            Loaded += OnPage_Loaded;
            Unloaded += OnPage_Unloaded;

            // Wire up the header back button
            if (ControlHeader is not null)
            {
                ControlHeader.BackButtonCommand = () => _pageManager.Back();
            }
        }

        /// <summary>
        /// An async void handler: any navigation exception is caught and logged, and a failure
        /// while logging is swallowed too, so nothing escapes to the dispatcher.
        /// </summary>
        private async void AllowedChargeDropButton_Clicked(object sender, RoutedEventArgs e)
        {
            try
            {
                await _pageManager.NavigateToPage("AllowedChargeDropPage");
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log("AllowedChargeDropButton_Clicked failed: " + ex.Message); } catch { }
            }
        }

        private void AllowedChargeDropMinus_Click(object sender, RoutedEventArgs e)
        {
            StepAllowedChargeDrop(-1);
        }

        private void AllowedChargeDropPlus_Click(object sender, RoutedEventArgs e)
        {
            StepAllowedChargeDrop(1);
        }

        private void AllowedChargeDropReset_Click(object sender, RoutedEventArgs e) => ResetAllowedChargeDrop();

        /// <summary>
        /// The value the controls show: the stored drop passed through
        /// AllowedChargeDropPolicy.Display against the raw maximum.
        /// </summary>
        private int AllowedChargeDropShown =>
            AllowedChargeDropPolicy.Display(StoredAllowedChargeDrop, AllowedChargeDropRawMaximum);

        /// <summary>
        /// Connected reads the settings. Offline reads the cached profile row, or the no-device
        /// default when there is no row.
        /// </summary>
        private int StoredAllowedChargeDrop =>
            IsDeviceConnected
                ? vars.settings.AllowedChargeDrop
                : (_offlineDropRow?.Stored ?? OfflineLocalProfilePolicy.NoDeviceAllowedChargeDrop);

        /// <summary>
        /// Connected derives the ceiling from the current charge limit. Offline uses the cached
        /// row's maximum, or the policy fallback when there is no row.
        /// </summary>
        private int AllowedChargeDropRawMaximum =>
            IsDeviceConnected
                ? AllowedChargeDropPolicy.ControlMaximumFor(
                    OfflineLocalProfileAccess.DropCeilingLimit(vars.settings.ChargeLimit))
                : (_offlineDropRow?.RawMaximum ?? AllowedChargeDropPolicy.FallbackMaximum);

        private int AllowedChargeDropMaximum =>
            AllowedChargeDropPolicy.EditingMaximum(AllowedChargeDropRawMaximum);

        /// <summary>
        /// Offline editing needs a cached row whose target source the offline policy accepts as
        /// editable.
        /// </summary>
        private bool AllowedChargeDropEditable =>
            IsDeviceConnected
            || (_offlineDropRow is { } row
                && OfflineLocalProfilePolicy.IsEditable(row.Target.Source));

        private void RefreshOfflineDropRow() => RefreshOfflineDropRow(false);

        /// <summary>
        /// Connected clears the offline row. Offline rereads the local profile and rebuilds the row
        /// from its target, drop, charge-limit ceiling and current link generation. With
        /// keepQueuedDrop set, the pending value is handed to Reread as well. Both drop properties
        /// are raised at the end.
        /// </summary>
        private void RefreshOfflineDropRow(bool keepQueuedDrop)
        {
            if (IsDeviceConnected)
            {
                _offlineDropRow = null;
                return;
            }

            var local = OfflineLocalProfileAccess.ReadLocalProfile(settingsManager, App.JsonSettingsManager);
            _offlineDropRow = OfflineDropRowRules.Reread(
                local.Target,
                local.AllowedChargeDrop,
                OfflineLocalProfileAccess.DropCeilingLimit(local.ChargeLimit),
                OfflineLocalProfileAccess.LinkGeneration(),
                keepQueuedDrop ? _pendingOfflineDrop?.Item2 : null);

            NotifyPropertyChanged(nameof(AllowedChargeDropValue));
            NotifyPropertyChanged(nameof(AllowedChargeDrop));
        }

        /// <summary>
        /// Connected records the current device binding. Offline records the real target only when
        /// the cached row matches both the current target and the link generation; otherwise it
        /// stores an Unavailable placeholder target.
        /// </summary>
        private AllowedChargeDropCapture CaptureAllowedChargeDrop()
        {
            if (IsDeviceConnected)
            {
                return new AllowedChargeDropCapture(true, CurrentDeviceBinding(), default, 0);
            }

            var generation = OfflineLocalProfileAccess.LinkGeneration();
            var local = OfflineLocalProfileAccess.ReadLocalProfile(settingsManager, App.JsonSettingsManager);
            var target = local.Target;
            var captured = _offlineDropRow is { } row
                && row.Target == target
                && row.LinkGeneration == generation;
            return new AllowedChargeDropCapture(
                false,
                default,
                captured ? target : new LocalProfileTarget(LocalProfileSource.Unavailable, 0, 0),
                generation);
        }

        /// <summary>
        /// Offline captures are judged by the offline policy against the current offline context,
        /// the last managed address and the link generation now. Connected captures must still name
        /// the same active device.
        /// </summary>
        private bool AllowedChargeDropStillApplies(AllowedChargeDropCapture held)
        {
            if (!held.Connected)
            {
                return OfflineLocalProfilePolicy.OfflineEditApplies(
                    held.Offline,
                    held.LinkGeneration,
                    OfflineLocalProfileAccess.OfflineContextNow(settingsManager),
                    OfflineLocalProfileAccess.LastManagedAddress(App.JsonSettingsManager),
                    OfflineLocalProfileAccess.LinkGeneration());
            }

            return IsSameActiveDevice(held.Device);
        }

        private void AllowedChargeDropHoldBegin() => _allowedChargeDropHold = CaptureAllowedChargeDrop();

        private void AllowedChargeDropHoldEnd() => _allowedChargeDropHold = null;

        /// <summary>
        /// A running hold reuses the capture from the press, while a single click captures fresh.
        /// If Step returns the current value, nothing is written and only the button states
        /// refresh.
        /// </summary>
        private void StepAllowedChargeDrop(int delta)
        {
            var captured = _allowedChargeDropHold ?? CaptureAllowedChargeDrop();
            if (!AllowedChargeDropStillApplies(captured))
            {
                RefuseAllowedChargeDrop();
                return;
            }

            var current = AllowedChargeDropShown;
            var stepped = AllowedChargeDropPolicy.Step(current, delta, AllowedChargeDropMaximum);
            if (stepped != current)
                WriteAllowedChargeDrop(captured, stepped);
            UpdateAllowedChargeDropButtons();
        }

        /// <summary>
        /// Connected edits go straight into vars.settings, restart the save timer, mark a charge
        /// edit and schedule the debounced commit. Offline edits replace any earlier pending pair,
        /// so only the latest value is queued. The cached row's Stored is updated so the display
        /// reflects the queued value before it is saved.
        /// </summary>
        private void WriteAllowedChargeDrop(AllowedChargeDropCapture held, int value)
        {
            if (held.Connected)
            {
                vars.settings.AllowedChargeDrop = value;
                NotifyPropertyChanged(nameof(AllowedChargeDropValue));
                NotifyPropertyChanged(nameof(AllowedChargeDrop));
                RestartSaveSettingsTimer();
                MarkChargeEdit(true);
                ScheduleChargeActionCommit();
                return;
            }

            _pendingOfflineDrop = (held, value);
            if (_offlineDropRow is { } row)
            {
                _offlineDropRow = row with { Stored = value };
            }

            NotifyPropertyChanged(nameof(AllowedChargeDropValue));
            NotifyPropertyChanged(nameof(AllowedChargeDrop));
            ScheduleChargeActionCommit();
        }

        /// <summary>
        /// The pending pair is cleared before validation so it is committed at most once. The
        /// profile is reread, and its target must equal the captured one. The maximum is recomputed
        /// from the latest charge limit, so a queued value is clamped if the limit changed
        /// meanwhile. Only a successful write skips the log and full card refresh.
        /// </summary>
        private void CommitPendingOfflineAllowedChargeDrop()
        {
            if (_pendingOfflineDrop is not (var held, var queued))
                return;
            _pendingOfflineDrop = null;

            if (AllowedChargeDropStillApplies(held))
            {
                var latest = OfflineLocalProfileAccess.ReadLocalProfile(settingsManager, App.JsonSettingsManager);
                if (latest.Target == held.Offline)
                {
                    var maximum = AllowedChargeDropPolicy.EditingMaximum(AllowedChargeDropPolicy.ControlMaximumFor(
                        OfflineLocalProfileAccess.DropCeilingLimit(latest.ChargeLimit)));
                    var clamped = AllowedChargeDropPolicy.ClampQueuedEdit(queued, maximum);
                    if (OfflineLocalProfileAccess.WriteOffline(
                        held.Offline,
                        settingsManager,
                        App.JsonSettingsManager,
                        null,
                        clamped))
                    {
                        RefreshOfflineDropRow();
                        UpdateAllowedChargeDropButtons();
                        return;
                    }
                }
            }

            LoggingHelper.Log("MainPage: offline allowed charge drop not saved; the profile changed or the settings write failed", "MainPage");
            RefreshOfflineDropRow();
            RefreshControlCards();
        }

        /// <summary>
        /// Drops any queued offline value and stops the hold repeaters so a held button no longer
        /// steps. It then rebuilds the row and the cards from what is stored now.
        /// </summary>
        private void RefuseAllowedChargeDrop()
        {
            _pendingOfflineDrop = null;
            StopControlHolds();
            LoggingHelper.Log("MainPage: allowed charge drop edit refused; the device or profile changed", "MainPage");
            RefreshOfflineDropRow();
            RefreshControlCards();
        }

        /// <summary>
        /// Saves only while connected, with settings loaded, and when the stored device address
        /// matches the current device.
        /// </summary>
        private void SaveAttachedDeviceSettings()
        {
            if (!IsDeviceConnected || vars.settings == null)
                return;

            if (!ActiveDeviceAddress.IsSameDevice(vars.settings.DeviceAddress, App.GetCurrentDeviceAddressAsULong()))
                return;

            settingsManager.SaveSettings(vars.settings);
        }

        private int AllowedChargeDropResetTarget =>
            AllowedChargeDropPolicy.ResetTarget(AllowedChargeDropMaximum);

        /// <summary>
        /// Does nothing when editing is not allowed or the shown value already equals the reset
        /// target. It captures fresh rather than reusing a hold capture.
        /// </summary>
        private void ResetAllowedChargeDrop()
        {
            if (!AllowedChargeDropEditable || AllowedChargeDropShown == AllowedChargeDropResetTarget)
                return;

            var captured = CaptureAllowedChargeDrop();
            if (!AllowedChargeDropStillApplies(captured))
            {
                RefuseAllowedChargeDrop();
                return;
            }

            WriteAllowedChargeDrop(captured, AllowedChargeDropResetTarget);
            UpdateAllowedChargeDropButtons();
        }

        /// <summary>
        /// Minus is enabled above the policy floor and plus below the editing maximum, both only
        /// while editable. The reset button's label and automation name carry the target, and the
        /// button collapses when the value already equals it.
        /// </summary>
        private void UpdateAllowedChargeDropButtons()
        {
            var current = AllowedChargeDropShown;
            var editable = AllowedChargeDropEditable;
            AllowedChargeDropMinusButton.IsEnabled = editable && current > AllowedChargeDropPolicy.ControlFloor;
            AllowedChargeDropPlusButton.IsEnabled = editable && current < AllowedChargeDropMaximum;
            var resetTarget = AllowedChargeDropResetTarget;
            AllowedChargeDropResetButton.Content = $"Reset to {resetTarget}%";
            AutomationProperties.SetName(AllowedChargeDropResetButton,
                $"Reset allowed charge drop to {resetTarget} percent");
            AllowedChargeDropResetButton.Visibility = current == resetTarget ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Rebuilds every control card in one pass. The charge-limit display is hydrated first,
        /// before the compact tiles and the drop buttons read values derived from it.
        /// </summary>
        private void RefreshControlCards()
        {
            HydrateChargeLimitDisplay();
            RefreshHardwareWarningCard();
            BatteryComponent.IsDarkArtwork = ShellThemeHelper.CurrentTheme == ShellThemeHelper.ShellTheme.Dark;
            ApplyDisconnectedVisualState();
            UpdateCompactCards();
            UpdateChargeLimitButtons();
            UpdateAllowedChargeDropButtons();
            UpdateFleetCard();
            ReloadSchedulerSummaryProfile();
            UpdateSchedulerSummary();
            RefreshSchedulerNotice();
            RefreshSchedulerResumeCard();
            ApplyChargingStatusPresentation(chargingStatusMessage);
            RefreshManualSwitchCard();
            RefreshPassthroughCard();
        }

        /// <summary>
        /// Skips the update until the page is loaded.
        /// </summary>
        private void RefreshCompactCards()
        {
            if (IsLoaded)
            {
                UpdateCompactCards();
            }
        }

        private void UpdateCompactCards()
        {
            // Treated as connected only when a control engine exists and the Bluetooth engine also
            // reports connected.
            var connected = IsDeviceConnected && App.BluetoothEngine?.IsConnected == true;

            PowerCardTitle.Text = AppliedPowerModeTitle(connected ? App.ControlEngine?.GetCurrentPowerMode() : null);
            UpdatePowerCardReading(connected);
            PaintPowerTile();
            UpdateSoundAlarmTile();

            var deviceName = ConnectionDeviceName();
            ConnectionCardValue.Text = connected ? (deviceName.Length > 0 ? deviceName : "Connected") : "Disconnected";
            ConnectionCardSubtitle.Text = string.Empty;
            PaintConnectionTile();

            if (!connected) RefreshReconnectSubtitle();
        }

        /// <summary>
        /// Requires a connected Bluetooth engine whose link capabilities include a current sensor.
        /// </summary>
        private static bool HasLivePowerSensor(BluetoothEngine engine) =>
            engine?.IsConnected == true
            && DeviceConnectionPolicy.HasCurrentSensor(engine.LinkCapabilities);

        /// <summary>
        /// Falls through four cases: offline text when disconnected, "n/a" without a sensor, "-- W"
        /// when no fresh sample exists, and otherwise the formatted reading. For example, 5.5 W at
        /// 20 V and 0.275 A shows "5.50 W" with "20.0 V • 0.28 A".
        /// </summary>
        private void UpdatePowerCardReading(bool connected)
        {
            PowerCardSubtitle.Text = string.Empty;

            if (!connected)
            {
                PowerCardValue.Text = OfflinePowerValue();
                return;
            }

            var engine = App.BluetoothEngine;
            if (!HasLivePowerSensor(engine))
            {
                PowerCardValue.Text = "n/a";
                return;
            }

            var sample = engine.GetFreshPowerReading();
            if (sample is null)
            {
                PowerCardValue.Text = "-- W";
                return;
            }

            PowerCardValue.Text = $"{sample.Watts:F2} W";
            PowerCardSubtitle.Text = $"{sample.Volts:F1} V • {sample.Amps:F2} A";
        }

        private void PaintConnectionTile()
        {
            // A non-empty connection subtitle paints the tile with the orange tint and warning
            // brush; otherwise it uses the blue tint and accent brush.
            var warning = ConnectionCardSubtitle.Text.Length > 0;
            PaintStatusTile(ConnectionStatusCard, ConnectionBadge, ConnectionCardIcon,
                warning ? "ShellControlTintOrange" : "ShellControlTintBlue",
                warning ? "MacBrushWarning" : "MacBrushAccent");
        }
    }
}
