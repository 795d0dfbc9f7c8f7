using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZenbeTro.CustomControls;
using ZenbeTro.Dialogs;
using ZenbeTro.Helpers;
using ZenbeTro.Managers;
using ZenbeTro.Pages;
using ZenbeTro.Services;
using ZenbeTro.Services.Layout;
using ZenbeTro.Settings;
using ZenbeTro.Settings.Structures;
using Microsoft.Win32;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using ZenbeTro.Services.Updates;
using ZenbeTro.Services.SoundAlarm;

namespace ZenbeTro
{
    public partial class MainWindow : Window, INotifyPropertyChanged, ZenbeTro.Common.IPageManager, ZenbeTro.Common.IControlManager, ZenbeTro.Common.IDeviceManager, ZenbeTro.Common.ISysanixUpdater
    {
        
        private ZenbeTro.Pages.SchedulerWindow schedulerWindow;
        private NavigationManager _navigationManager;
        private LoggerManager _loggerManager;
        private BatteryEngine batteryEngine => App.BatteryEngine;
        private BluetoothEngine ble => App.BluetoothEngine;
        private BLEScanEngine bleScanEngine => App.BLEScanEngine;
        private SettingsManager settingsManager => App.SettingsManager;
        private JsonSettingsManager jsonSettingsManager => App.JsonSettingsManager;
        private readonly ZenbeTro.Engines.Battery.BatteryInfo _batteryInfo = new ZenbeTro.Engines.Battery.BatteryInfo();
        private ZenbeTro.Common.IScanManager _scanManager => App.ScanManager;
        private ZenbeTro.Services.ISchedulerStatusMessageHandler _schedulerStatusMessageHandler => App.SchedulerStatusMessageHandler;
        private ZenbeTro.Services.ISystemEventsService _systemEventsService => App.SystemEventsService;
        private SchedulerEngine schedulerEngine => App.SchedulerEngine;
        private ControlEngine _controlEngine => App.ControlEngine;
        private SysanixDeviceChecker sysanixDeviceChecker => App.DeviceChecker;
        private ZenbeTro.Services.IDeviceScannerStatusHandler _deviceScannerStatusHandler => App.DeviceScannerStatusHandler;
        private ZenbeTro.Services.IEnergyService _energyService => App.EnergyService;
        public bool IsControlEngineInitialized => App.ControlEngine != null;
    
        VariablesSingleton vars = VariablesSingleton.Instance;

        // Full-window first-run browser.
        private readonly ZenbeTro.Dialogs.ProductBrowserCover _launchBrowser = new ZenbeTro.Dialogs.ProductBrowserCover();

        private readonly BatteryManager batteryManager = new BatteryManager();

        // Action behind the most recent tray-balloon toast. Null when the
        // toast has nothing to open.
        private System.Action? trayNotificationAction;

        // Element that had keyboard focus before a shell cover was presented.
        private UIElement? _coverRestoreFocus;
        
        /// <summary>
        /// Constructor
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            DataContext = this;
            App.BluetoothStateChanged += UpdateBluetoothBanner;
            // Apply the current state at once, so a problem that exists before the first change
            // event still shows the banner.
            UpdateBluetoothBanner(App.BluetoothState);

            // Foolproof refresh: every time Sysanix comes back to the
            // foreground we re-check Bluetooth, so the banner appears / clears
            // even if WM/BT radio events are missed. Skipped while the
            // app-private radio is isolating - its adapter is toggled
            // constantly, and the refresh would flap the banner on every poll.
            this.Activated += (_, _) =>
            {
                // Activated also fires on every return from a modal child window, so this refresh
                // runs often and is left to complete in the background.
                if (!BleRadioIsolation.IsEnabled)
                    (System.Windows.Application.Current as App)?.RefreshBluetoothStateAsync();
            };
            // Attach runs before the startup size is applied, then the pages are built. All of
            // this happens before the Loaded handler below first navigates.
            LandscapeWindowSync.Attach(this);
            LandscapeWindowSync.ApplyStartupSize(this);
            InitializeUIComponents();
            InitializeEventHandlers();
            // The balloon click is wired after InitializeComponent because notifyIcon comes from
            // the XAML; one handler serves every toast, and the action it runs is kept in
            // trayNotificationAction.
            notifyIcon.TrayBalloonTipClicked += TrayNotification_Clicked;
            InitializeFirmwareUpdates();
            InitializeTrayMenu();
            SoundAlarmMonitor.Start(ShowSoundAlarmToast);
            
            // Load the Select Sysanix page once the window is loaded
            Loaded += async (sender, args) =>
            {
                try
                {
                    // The first page goes into the frame before the launch covers and fleet intro
                    // are presented, so those covers sit above a real page.
                    await _navigationManager.NavigateToPage("SelectSysanixPage");
                    // Show the first-run browser, then the fleet intro when due.
                    _launchBrowser.TryOpenAtLaunch(this);
                    FleetIntroCover.ShowIfDueAsync(this);
                    Services.Fleet.FleetController.Instance.Start();
                    // Sysanix's own updates: check + download silently in the background.
                    UpdateManager.Instance.Start();
                    
                    // Subscribe to navigation events to keep tab bar in sync
                    if (MainFrame?.NavigationService != null)
                    {
                        // This is subscribed after the first navigation, so the initial page does
                        // not reach this handler. The tab bar for it is set through
                        // UpdateTabBarForCurrentPage when a later navigation happens.
                        // MainFrame_Navigated, wired in XAML, still sees every navigation.
                        MainFrame.NavigationService.Navigated += NavigationService_Navigated;
                    }
                }
                catch (Exception ex)
                {
                    // Log navigation errors but don't crash the app
                    await ErrorHandler.Instance.HandleErrorAsync(
                        ex, "MainWindow/Navigation", ErrorSeverity.Medium);
                }
            };
        }

        /// <summary>
        /// Initialize main window services
        /// </summary>
        private void InitializeMainWindowServices()
        {
            try
            {
                // Initialize services
                _loggerManager = LoggerManager.Instance;
                
                // Initialize settings
                LoadSettingsWithErrorHandling();
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Failed to initialize MainWindow services: {ex.Message}");
            }
        }

        /// <summary>
        /// Initialize UI components
        /// </summary>
        private void InitializeUIComponents()
        {
            try
            {
                // The navigation manager must exist before RegisterPages uses it. The page
                // factories are lazy, so settings are loaded afterwards but still before any page
                // is built.
                _navigationManager = new NavigationManager(MainFrame);

                // Register all pages
                RegisterPages();

                // Initialize MainWindow-specific services
                InitializeMainWindowServices();
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Failed to initialize UI components: {ex.Message}");
                // Any failure here is also shown to the user, because without registered pages no
                // navigation can work.
                MessageBox.Show($"Failed to initialize UI components: {ex.Message}",
                    "Initialization Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Initialize event handlers
        /// </summary>
        private void InitializeEventHandlers()
        {
            try
            {
                // Engine events are singleton-scoped and subscribed once at
                // app startup (App.SubscribeToEngineEvents) - survives window
                // reopens.
                App.SubscribeToEngineEvents(
                    HandleScanResult,
                    BleScanEngine_OnScanStarted,
                    Ble_OnSysanixConnectionChanged);

                // The subscription itself happens above whatever this is; the check only decides
                // whether the log line is written.
                if (_deviceScannerStatusHandler != null)
                {
                    LoggingHelper.Log("MainWindow subscribed to App-level engine events");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Failed to initialize event handlers: {ex.Message}");
            }
        }

        /// <summary>
        /// Load settings with comprehensive error handling
        /// </summary>
        private void LoadSettingsWithErrorHandling()
        {
            try
            {
                // Ensure jsonSettingsManager is initialized
                if (jsonSettingsManager == null)
                {
                    LoggingHelper.Log("LoadSettingsWithErrorHandling: jsonSettingsManager is null, using defaults");
                    vars.GeneralSettings = new GeneralSettings();
                    return;
                }
                
                // Load the merged settings from the JsonSettingsManager singleton
                var settings = jsonSettingsManager.Load();

                // Convert to the old settings format that the UI expects
                vars.GeneralSettings = new GeneralSettings();
                vars.GeneralSettings.ChargeTimePerPercent = settings.ChargeTimePerPercent;
                vars.GeneralSettings.DischargeTimePerPercent = settings.DischargeTimePerPercent;

                // Mirror the charge / discharge timings into the legacy
                // general settings too, so readers of
                // settingsManager.LoadSettings() agree with the JSON settings.
                try
                {
                    // The legacy store is rewritten on every load. A failure here is logged and
                    // does not stop the rest of the load.
                    var legacyGeneral = settingsManager.LoadSettings();
                    legacyGeneral.ChargeTimePerPercent = vars.GeneralSettings.ChargeTimePerPercent;
                    legacyGeneral.DischargeTimePerPercent = vars.GeneralSettings.DischargeTimePerPercent;
                    settingsManager.SaveSettings(legacyGeneral);
                }
                catch (Exception mirrorEx)
                {
                    LoggingHelper.Log($"Failed to mirror StartInHalfPower to legacy general settings: {mirrorEx.Message}");
                }

                // Update DeviceProfileStruct data
                if (settings.DeviceProfile != null)
                {
                    vars.GeneralSettings.DeviceProfileStruct.Name = settings.DeviceProfile.Name;
                    // Only the common prefix is copied. For example, 5 JSON entries against 3
                    // profile slots copy 3; with 2 JSON entries, slot 3 keeps its default.
                    for (int i = 0; i < Math.Min(settings.DeviceProfile.Data.Count, vars.GeneralSettings.DeviceProfileStruct.Data.Count); i++)
                    {
                        var jsonData = settings.DeviceProfile.Data[i];
                        var generalProfileData = vars.GeneralSettings.DeviceProfileStruct.Data[i];
                        generalProfileData.Duration = jsonData.Duration;
                        generalProfileData.Volts = jsonData.Volts;
                        generalProfileData.Amps = jsonData.Amps;
                        generalProfileData.WattHours = jsonData.WattHours;
                        generalProfileData.Watts = jsonData.Watts;
                        generalProfileData.Temperature = jsonData.Temperature;
                    }
                }
                
                // Copy other relevant settings
                vars.settings.StealthMode = settings.StealthMode;
                vars.settings.ChargeLimit = settings.ChargingLimit;
                vars.settings.AllowedChargeDrop = settings.AllowedChargeDrop;
                vars.settings.TopUpEnabled = settings.EnableAutoRecharge;
                vars.settings.ChargingSchedulerEnabled = settings.EnableScheduler;
                // These assignments only touch Settings.Default in memory; OnClosing pushes them
                // back into the JSON store.
                ZenbeTro.Settings.Settings.Default.StartWithWindows = settings.StartWithWindows;
                ZenbeTro.Settings.Settings.Default.HideOnStart = settings.HideOnStart;
                ZenbeTro.Settings.Settings.Default.ChargingLimit = settings.ChargingLimit;
                ZenbeTro.Settings.Settings.Default.PreventSleepOnLidClosed = settings.PreventSleepOnLidClosed;
                ZenbeTro.Settings.Settings.Default.Pin = settings.Pin;
                ZenbeTro.Settings.Settings.Default.StealthMode = settings.StealthMode;
                ZenbeTro.Settings.Settings.Default.BufferedDischargeWhilePaused = settings.BufferedDischargeWhilePaused;
                ZenbeTro.Settings.Settings.Default.BluetoothAddress = settings.BluetoothAddress;
                LoggingHelper.Log($"Settings loaded from JSON - BufferedDischarge: {settings.BufferedDischargeWhilePaused}, " +
                    $"StealthMode: {settings.StealthMode}");
            }
            catch (Exception ex)
            {
                // The fallback only resets GeneralSettings. vars.settings and Settings.Default may
                // already hold the values assigned before the throw.
                LoggingHelper.Log($"Failed to load settings: {ex.Message}");
                
                // Initialize with default settings
                vars.GeneralSettings = new GeneralSettings();
            }
        }

        private async void SupportButton_Clicked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MessageBox.Show("Experiencing app issues? Do you want to report the issue?",
                    "Report bug", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // The send is awaited so its failure lands in the catch below instead of
                    // escaping an async void handler.
                    await LoggerManager.Instance.SendLogFile(false);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    LoggingHelper.Log($"SupportButton_Clicked failed: {ex.Message}");
                }
                catch
                {
                    // Ignore logging errors
                }
            }
        }

        /// <summary>
        /// Open Scheduler Window
        /// </summary>
        public Task OpenSchedulerWindow()
        {
            return NavigateToPage("SchedulerWindow");
        }
        
        /// <summary>
        /// Navigate to a page by name (IPageManager implementation)
        /// </summary>
        public Task NavigateToPage(string pageName) =>
            NavigateOnUiAsync(() => _navigationManager.NavigateToPage(pageName));

        private Task NavigateOnUiAsync(Func<Task> navigate)
        {
            // Calls coming from other threads are marshalled to the dispatcher. Unwrap makes the
            // returned task finish when the navigation itself finishes, not when the dispatch
            // does.
            if (!Dispatcher.CheckAccess())
                return Dispatcher.InvokeAsync(navigate).Task.Unwrap();
            return navigate();
        }

        internal void ShowDiscover()
        {
            // This is a no-op while discovery is already shown, so the page is not rebuilt and its
            // scan list is not disturbed.
            if (MainFrame.Content is SelectSysanixPage)
                return;

            NavigateToPage("SelectSysanixPage");
        }

        /// <summary>
        /// Navigate back to previous page (IPageManager implementation)
        /// </summary>
        public Task Back() => NavigateOnUiAsync(_navigationManager.Back);
        

        /// <summary>
        /// Navigate back to specific page by name (IPageManager implementation)
        /// </summary>
        public Task BackToPage(string pageName) => NavigateOnUiAsync(() => _navigationManager.BackToPage(pageName));
        
        /// <summary>
        /// Navigate back to scan result page if device is disconnected
        /// </summary>
        public async Task NavigateToScanPage()
        {
            LoggingHelper.Log("Navigating back to scan page from MainWindow");
            await NavigateToPage("SelectSysanixPage");
        }
        
        /// <summary>
        /// Register all pages with the navigation manager
        /// </summary>
        private void RegisterPages()
        {
            // Register SelectSysanixPage (scan page)
            _navigationManager.RegisterPage("SelectSysanixPage", 
                () => new SelectSysanixPage(this, _deviceScannerStatusHandler, _scanManager, this, _systemEventsService), null,
                // Dropping out of the control scope (manual disconnect or
                // Back-to-Discover) makes this page re-list the scanner results -
                // clear them so stale scans don't reappear immediately.
                onPageExited: () => App.ClearScanResults());

            // Register MainPage (simplified battery/charging interface), sharing same services as the window
            _navigationManager.RegisterPage("MainPage", () =>
                new MainPage(this, _scanManager, batteryEngine, this, this, _deviceScannerStatusHandler, _energyService, settingsManager, _schedulerStatusMessageHandler));

            // Register SettingsPage (with the Bluetooth engine when there is one)
            if (ble != null)
            {
                // SettingsPage is registered either way. It receives a null engine when no
                // Bluetooth engine exists at the time pages are registered.
                _navigationManager.RegisterPage("SettingsPage", () => new SettingsPage(this, settingsManager, ble));
            }
            else
            {
                _navigationManager.RegisterPage("SettingsPage", () => new SettingsPage(this, settingsManager, null));
            }

            _navigationManager.RegisterPage("AllowedChargeDropPage", () =>
                new AllowedChargeDropPage(this, settingsManager));

            // Register BatteryHealth
            _navigationManager.RegisterPage("BatteryHealth", () =>
                new BatteryHealth(this, _batteryInfo, batteryEngine));

            // Register BatteryInfoPopup
            _navigationManager.RegisterPage("BatteryInfoPopup", () =>
                new BatteryInfoPopup(this, ble, _batteryInfo));

            // Register ConnectionPage
            _navigationManager.RegisterPage("ConnectionPage", () =>
                new ConnectionPage(this, this, settingsManager));

            // Register HardwareModePage
            _navigationManager.RegisterPage("HardwareModePage", () =>
                new HardwareModePage());
            
            // Register HelpPage
            _navigationManager.RegisterPage("HelpPage", () =>
                new HelpPage());

            // The local profile is read each time the page factory runs, not once at registration.
            _navigationManager.RegisterPage("SchedulerWindow", () =>
                new SchedulerWindow(OfflineLocalProfileAccess.ReadLocalProfile(
                        settingsManager, App.JsonSettingsManager).Target, settingsManager, schedulerEngine));

        }

        /// <summary>
        /// App updates: a manual check (tray item or About/Settings). With
        /// auto-update on, Sysanix downloads in the background on its own and
        /// the tray balloon offers an install/restart when the files are
        /// ready, so this just runs another check-and-stage pass. Opt-out
        /// installs still download on request but never stage themselves;
        /// whatever is staged installs silently next time Sysanix closes.
        /// </summary>
        public Task StartUpdater() => UpdateManager.Instance.CheckForUpdatesManuallyAsync();

        /// <summary>
        /// The update manager found a Sysanix update: the toast opens the
        /// app updates window.
        /// </summary>
        internal void NotifyAppUpdate(string version)
        {
            ShowTrayNotification("Sysanix update available", $"Version {version} is ready to download.",
                () => OpenUpdates());
        }

        /// <summary>
        /// A staged Sysanix update finished installing (quiet auto-update):
        /// one balloon heads-up with the What's new notes behind it.
        /// </summary>
        internal void NotifyAppUpdateInstalled(string version)
        {
            ShowTrayNotification("Sysanix updated", $"Version {version} is installed.",
                () => ShowUpdates(showNotes: true, installedNotesOnly: true));
        }

        /// <summary>
        /// The engines noticed the charger is stuck at 0% with no power and
        /// have disconnected themselves, and the SelectSysanix page (which
        /// usually shows its own message) might not be the active one - e.g.
        /// the window was minimised. Balloon from the tray so the user still
        /// hears about it.
        /// </summary>
        internal void NotifyChargerStuck(string title, string text)
        {
            // Callers may be on engine threads, and the tray icon must be touched on the UI
            // thread.
            Dispatcher.BeginInvoke(new Action(() => ShowTrayNotification(title, text)));
        }

        private void ShowSoundAlarmToast(string title, string text)
        {
            Dispatcher.BeginInvoke(new Action(() => ShowTrayNotification(title, text)));
        }

        /// <summary>
        /// Balloon toast with a click action. Never throws: balloon tips can
        /// fail on a Focus Assist / DND boundary, and that must not cascade.
        /// </summary>
        private void ShowTrayNotification(string title, string text, System.Action? open = null)
        {
            // Each new balloon replaces the callback, so a click on any
            // toast opens the one that is on screen.
            trayNotificationAction = open;
            try
            {
                notifyIcon.ShowNotification(title, text, NotificationIcon.Info);
            }
            catch (Exception ex)
            {
                // The callback is dropped when no balloon appeared, so a later click cannot run an
                // action for a toast that was never shown.
                trayNotificationAction = null;
                LoggingHelper.Log($"Could not show tray notification '{title}': {ex.Message}");
            }
        }

        private void TrayNotification_Clicked(object sender, RoutedEventArgs e)
        {
            // The action is taken and cleared before it runs. A click therefore runs it once, and
            // a balloon raised by the action installs its own callback without losing it.
            var action = trayNotificationAction;
            trayNotificationAction = null;
            action?.Invoke();
        }

        private void TrayUpdates_Click(object sender, RoutedEventArgs e)
        {
            OpenUpdates();
        }

        /// <summary>
        /// App updates window, opened from wherever: tray menu,
        /// firmware update window. Optionally scrolled to the embedded notes.
        /// </summary>
        internal void OpenUpdates(bool showNotes = false)
        {
            ShowUpdates(showNotes, false);
        }

        private void ShowUpdates(bool showNotes, bool installedNotesOnly)
        {
            RestoreWindow();
            // The window is restored first so the modal dialog has a visible owner. ShowDialog
            // blocks until the updates window closes.
            new AppUpdatesWindow(showNotes, installedNotesOnly) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Hook the tray menu up to its actions. Never throws: if this goes
        /// wrong the icon keeps the menu declared in XAML and the app still starts.
        /// </summary>
        private void InitializeTrayMenu()
        {
            try
            {
                // The tray actions reuse the XAML click handlers with a synthetic RoutedEventArgs,
                // so both entry points behave the same.
                ZenbeTro.Helpers.TrayMenu.Attach(notifyIcon, new ZenbeTro.Helpers.TrayMenu.Actions(
                    Open: () => TrayOpen_Click(this, new RoutedEventArgs()),
                    Charging: () => TrayCharging_Click(this, new RoutedEventArgs()),
                    Scheduler: () =>
                    {
                        RestoreWindow();
                        _ = OpenSchedulerWindow();
                    },
                    ResumeFleet: ResumeFleetFromTray,
                    Fleet: () => OpenFleet(),
                    Firmware: () => TrayFirmware_Click(this, new RoutedEventArgs()),
                    AppUpdates: () => OpenUpdates(),
                    ReleaseNotes: () => OpenUpdates(showNotes: true),
                    Quit: () => ExitMenuItem_Click(this, new RoutedEventArgs())));
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Tray menu: could not attach: {ex.Message}");
            }
        }

        internal bool IsEditingChargeSchedule =>
            MainFrame.Content is SchedulerWindow;

        internal bool HasOpenChargeLimitEdit =>
            MainFrame.Content is MainPage mainPage && mainPage.HasOpenChargeLimitEdit;

        internal void RefreshChargeLimitFromTray()
        {
            if (MainFrame.Content is MainPage mainPage)
                mainPage.RefreshChargeLimitFromTray();
        }

        /// <summary>
        /// The one Fleet view. Restore first: the tray can open this while
        /// the window is hidden, which would strand the dialog behind nothing.
        /// </summary>
        internal void OpenFleet()
        {
            RestoreWindow();
            new FleetDashboardWindow() { Owner = this }.ShowDialog();
        }

        internal void OpenFleetSetup()
        {
            RestoreWindow();
            new FleetWindow() { Owner = this }.ShowDialog();
        }

        internal void OpenChargeHistory()
        {
            RestoreWindow();
            var history = new ChargeHistoryWindow { Owner = this };
            history.ShowDialog();
            // Fleet setup opens only after the history dialog has closed, so the two dialogs are
            // never nested.
            if (history.FleetSetupRequested)
                OpenFleetSetup();
        }

        /// <summary>
        /// Tray Fleet item: opens the Fleet view.
        /// </summary>
        private void TrayFleet_Click(object sender, RoutedEventArgs e)
        {
            OpenFleet();
        }

        /// <summary>
        /// Open the app on the standard charging main screen.
        /// </summary>
        private async void TrayOpen_Click(object sender, RoutedEventArgs e)
        {
            RestoreWindow();
            await _navigationManager.NavigateToPage("MainPage");
        }

        /// <summary>
        /// Jump straight to starting a charge. When a Sysanix is already
        /// connected, go to the charging screen; otherwise go to the
        /// discovery screen.
        /// </summary>
        private async void TrayCharging_Click(object sender, RoutedEventArgs e)
        {
            RestoreWindow();
            // Only a running control engine leads to the charging screen. A null engine counts as
            // not running and goes to discovery.
            await _navigationManager.NavigateToPage(
                App.ControlEngine?.IsRunning == true
                    ? "MainPage"
                    : "SelectSysanixPage");
        }

        /// <summary>
        /// Clear an active Fleet stop for the connected Sysanix and re-run
        /// its charge action from the tray.
        /// </summary>
        private void TrayResume_Click(object sender, RoutedEventArgs e)
        {
            // A null capture, meaning nothing is connected, does nothing.
            if (ConnectedChargeLimitCommit.Capture() is { } target)
                ResumeFleetFromTray(target);
        }

        private async void ResumeFleetFromTray(ConnectedLimitCapture target)
        {
            // The order matters. The stop is cleared only when the capture is still current and
            // connected, so a stale capture never clears a Fleet stop.
            if (!ConnectedChargeLimitCommit.IsCurrent(target) ||
                !Services.Fleet.FleetController.ClearStopForDevice(target.Target.Address))
                return;

            await target.Engine.TakeChargeAction("Resume Fleet stop from tray", false);
        }

        /// <summary>
        /// Firmware window for whatever Sysanix is attached.
        /// </summary>
        private void TrayFirmware_Click(object sender, RoutedEventArgs e)
        {
            RestoreWindow();
            FirmwareUpdateWindow.Present();
        }
        
        /// <summary>
        /// Restore window if it's minimized
        /// </summary>
        private void RestoreWindow()
        {
            // Show comes before the state reset and Activate comes last. A window hidden from a
            // minimised state needs all three steps to come forward.
            if (!IsVisible)
            {
                Show();
            }
            
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            
            Activate();
        }
        
        /// <summary>
        /// Handle Show Window menu item click
        /// </summary>
        private void ShowWindowMenuItem_Click(object sender, RoutedEventArgs e)
        {
            RestoreWindow();
        }
        
        /// <summary>
        /// Handle Exit menu item click
        /// </summary>
        private async void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Exit is ignored while a firmware or app install is running, and also on a second
            // click while an exit is already in progress.
            if (Services.Firmware.FirmwareUpdateGate.IsUpdating || FirmwareUpdateWindow.UpdateRunning || shuttingDown || UpdateManager.Instance.IsInstalling)
                return;

            // The flag is set before the first await, so a repeated click and the app-wide close
            // handlers both see the exit at once.
            shuttingDown = true;
            try
            {
                // A staged app update installs now and Sysanix restarts on it,
                // instead of this exit. False when nothing was waiting.
                if (await UpdateManager.Instance.TryInstallOnQuit())
                    return;

                App.ScanManager?.DisableScan();
                await App.DisconnectFromDeviceAsync(resumeScanning: false);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("App exit disconnect failed: " + ex.Message);
            }
            finally
            {
                // The finally block also runs on the early return after TryInstallOnQuit, so
                // Shutdown is requested on every path, including when the disconnect throws.
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Set once Exit is chosen, so app-wide close handlers must not turn
        /// the exit into a hide-to-tray again.
        /// </summary>
        private static volatile bool shuttingDown = false;

        internal static bool IsShuttingDown => shuttingDown;

        /// <summary>
        /// Handle window state changes
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            // Minimising hides the window to the tray. RestoreWindow undoes both the hide and the
            // minimised state.
            if (WindowState == WindowState.Minimized)
            {
                Hide();
            }
            
            base.OnStateChanged(e);
        }
        
        /// <summary>
        /// Handle window closing
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Save settings before closing
                try
                {
                    if (jsonSettingsManager != null)
                    {
                        // Settings.Default is merged into the JSON store before it is written, so
                        // in-memory changes persist on every close request.
                        jsonSettingsManager.UpdateSettings(ZenbeTro.Settings.Settings.Default);
                        jsonSettingsManager.Save();
                    }
                }
                catch (Exception saveEx)
                {
                    LoggingHelper.Log($"Failed to save settings on closing: {saveEx.Message}");
                }
                
                // Cancel the close and minimize to tray - instead of closing the application
                e.Cancel = true;
                Hide();
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Error during OnClosing: {ex.Message}");
                // If saving or hiding throws unexpectedly, the close is allowed to go through
                // instead of leaving the window stuck.
                e.Cancel = false; // Allow closing if there's an error
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// Handle window closed event - cleanup resources
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // These handlers reference this window, so they are detached here or the App-level
            // events would keep it alive.
            App.BluetoothStateChanged -= UpdateBluetoothBanner;
            App.UnsubscribeFromEngineEvents(
                HandleScanResult,
                BleScanEngine_OnScanStarted,
                Ble_OnSysanixConnectionChanged);

            // Fleet must not keep auto-starting charges from a dead window.
            Services.Fleet.FleetController.Instance.Dispose();
            UpdateManager.Instance.Dispose();

            notifyIcon.Dispose();
            base.OnClosed(e);
        }

        private void notifyIcon_TrayLeftMouseDown(object sender, RoutedEventArgs e)
        {
            RestoreWindow();
        }

        // ---------------- firmware updates ----------------

        // Raised with the pending firmware version (null when none).
        // Listeners must hop to their own thread.
        public static event System.Action<int?>? FirmwareBadgeChanged;

        private void InitializeFirmwareUpdates()
        {
            var checker = Services.Firmware.FirmwareUpdateChecker.Instance;
            // Checker events may arrive on any thread, so each one is posted to the dispatcher
            // before touching UI.
            checker.PendingChanged += v => Dispatcher.BeginInvoke(new Action(() => ShowFirmwareBadge(v)));
            checker.NotifyRequested += r => Dispatcher.BeginInvoke(new Action(() =>
                ShowTrayNotification("Update for your Sysanix",
                    Services.Firmware.OtaText.NotificationText(r.Version),
                    () => FirmwareUpdateWindow.Present())));
            checker.InterruptedUpdateFound += () => Dispatcher.BeginInvoke(new Action(() => FirmwareUpdateWindow.Present()));

            // Look for an interrupted update whenever the window is activated,
            // and once more shortly after launch.
            Activated += (s, e) => checker.LookForInterruptedUpdate();
            // The continuation runs on the thread pool. Any result comes back through
            // InterruptedUpdateFound, which is posted to the dispatcher.
            Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(_ => checker.LookForInterruptedUpdate());

            // The result may already be on disk from an earlier session.
            ShowFirmwareBadge(checker.PendingVersion());

            FirmwareUpdateWindow.RunSelfTestIfRequested(Environment.GetCommandLineArgs());
        }

        private void ShowFirmwareBadge(int? version)
        {
            // A failure in the tab bar is swallowed so that FirmwareBadgeChanged listeners are
            // still raised.
            try { TabBarControl?.SetSettingsBadge(version != null); } catch { }
            FirmwareBadgeChanged?.Invoke(version);
        }
        
        /// <summary>
        /// Handle scan results from BLE engine
        /// </summary>
        private void HandleScanResult(MyScanResult scanResult)
        {
            if (scanResult == null)
            {
                return;
            }
            
            // This logging runs on the calling thread; the list update itself is posted to the UI
            // thread.
            LoggingHelper.Log($"{scanResult.deviceAddress.ToString()}, {scanResult.deviceName}");


            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    LoggingHelper.Log($"adding {scanResult.deviceAddress.ToString()}");
                    App.HandleScanResult(scanResult);
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log($"Error handling scan result: {ex.Message}");
                }
            }));
        }

        /// <summary>
        /// Handle scan started event
        /// </summary>
        private void BleScanEngine_OnScanStarted(string text)
        {
            // Results are cleared and the status is shown only while scanning is enabled.
            // Scan-start events that arrive otherwise leave the list untouched.
            if (_scanManager.ScanEnabled)
            {
                App.ClearScanResults();
                _deviceScannerStatusHandler.SetScannerStatusMessage(text);
            }
        }

        /// <summary>
        /// Handle Ble_OnSysanixConnectionChanged event
        /// </summary>
        private void Ble_OnSysanixConnectionChanged(object? sender, string sysanixDescription, bool isConnected )
        {
            _deviceScannerStatusHandler.SetScannerStatusMessage($"{sysanixDescription}");
        }
        /// <summary>
        /// Connect to the device from a scan result
        /// </summary>
        public async Task<bool> ConnectToDeviceAsync(MyScanResult scanResult, CancellationToken cancellationToken)
        {
            // A null result or an already cancelled token returns false without trying to connect.
            if (scanResult == null || cancellationToken.IsCancellationRequested) return false;

            return await App.CreateControlEngineAsync(scanResult, cancellationToken, requireExactLink: true);
        }
        
        /// <summary>
        /// Disconnect from the currently connected device
        /// </summary>
        public async Task DisconnectFromDevice()
        {
            await App.DisconnectFromDeviceAsync(resumeScanning: true);
        }
        
        /// <summary>
        /// Event raised when connection is lost
        /// </summary>
        public event EventHandler? ConnectionLost;
        
        
        public void TakeChargeAction()
        {
            App.TakeChargeAction("MainWindow.TakeChargeAction");
        }

        public void TakeChargeActionForScheduler()
        {
            App.TakeChargeAction("MainWindow.TakeChargeActionForScheduler", false);
        }

        /// <summary>
        /// Persist a manual limit edit into the scheduler policy, and when the
        /// edit requires evaluation and a Sysanix is connected, re-run the
        /// charge action to apply it. Without a connection the limit is
        /// applied on reconnect.
        /// </summary>
        public SchedulerEngine.ManualLimitCommitResult CommitManualChargeLimit(int previousLimit, int newLimit)
        {
            var engine = App.SchedulerEngine;
            // Without a scheduler engine, any changed limit needs evaluation and an equal one is
            // NoChange. For example, 80 to 85 needs evaluation, while 80 to 80 is NoChange.
            var result = engine != null
                ? engine.CommitManualChargeLimit(previousLimit, newLimit)
                : new SchedulerEngine.ManualLimitCommitResult(
                    previousLimit != newLimit
                        ? SchedulerEngine.ManualLimitCommitOutcome.EvaluationRequired
                        : SchedulerEngine.ManualLimitCommitOutcome.NoChange,
                    false);

            if (result.Outcome == SchedulerEngine.ManualLimitCommitOutcome.EvaluationRequired)
            {
                // When nothing is connected, only a log line is written. The result is returned
                // unchanged in both cases.
                if (App.ControlEngine?.IsRunning != true)
                {
                    LoggingHelper.Log(
                        "CommitManualChargeLimit: not connected; manual limit will be applied on reconnect",
                        nameof(MainWindow));
                }
                else
                {
                    App.TakeChargeAction("MainWindow.CommitManualChargeLimit", false);
                }
            }

            return result;
        }
        
        /// <summary>
        /// Property changed event for INotifyPropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        
        /// <summary>
        /// Notify property changed
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        /// <summary>
        /// Window loaded event handler
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The height is capped to the primary screen's maximised height, so the fixed XAML
            // height cannot overflow a smaller display.
            MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;

            // Apply hide on start setting
            if (ZenbeTro.Settings.Settings.Default.HideOnStart)
            {
                // HideOnStart is applied after load, so the window is built fully before it goes
                // to the tray.
                Hide();
            }

            Services.Fleet.FleetPairRelay.ShowPendingAsync();
        }
        
        /// <summary>
        /// Get application version
        /// </summary>
        private string GetApplicationVersion()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                // The version is formatted with all four parts; for example, 2.3.0.15.
                return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
            }
            catch
            {
                return "1.0.0";
            }
        }
        
        #region TabBar Navigation Methods

        private bool _isNavigating = false;
        private int? _requestedTab;  // Stores pending tab navigation request
        
        private async void TabBar_TabSelectionChanged(object sender, int tabIndex)
        {
            _requestedTab = tabIndex;  // Always record the requested tab

            // While a navigation is in flight, the request is only recorded. The running loop
            // picks up the latest one.
            if (_isNavigating)
                return;
                
            _isNavigating = true;
            
            try
            {
                // Process all queued navigation requests in a loop
                while (_requestedTab != null)
                {
                    int targetTab = _requestedTab.Value;
                    // The request is cleared before the await, so a tab clicked during this
                    // navigation sets it again and keeps the loop going. For example, clicks on 1,
                    // 3 and 5 during the first navigation visit page 1 and then only page 5.
                    _requestedTab = null;  // Clear before processing so we know there's a new request

                    // These indexes must match the switch in UpdateTabBarForCurrentPage. An
                    // unknown index is skipped, but the loop still continues.
                    string? pageName = targetTab switch
                    {
                        AppConstants.TAB_SCAN => "SelectSysanixPage",
                        AppConstants.TAB_CONTROL => "MainPage",
                        AppConstants.TAB_HWMODE => "HardwareModePage",
                        AppConstants.TAB_SETTINGS => "SettingsPage",
                        AppConstants.TAB_SCHEDULE => "SchedulerWindow",
                        AppConstants.TAB_HELP => "HelpPage",
                        _ => null
                    };

                    if (pageName != null)
                    {
                        await NavigateToPage(pageName);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Error navigating from tab bar: {ex.Message}");
                
                // Show error to user
                await ErrorHandler.Instance.HandleErrorAsync(
                    ex, "TabBar Navigation", ErrorSeverity.Low);
            }
            finally
            {
                // The flag is reset before the sync, because UpdateTabBarForCurrentPage returns
                // early while navigating.
                _isNavigating = false;
                
                // Ensure tab bar reflects final state
                UpdateTabBarForCurrentPage();
            }
        }
        
        private void UpdateTabBarForCurrentPage()
        {
            // The bar is not synced mid-navigation, so intermediate pages do not flip the selected
            // tab.
            if (_isNavigating || TabBarControl == null) return;
            
            try
            {
                var currentPage = MainFrame?.Content;
                if (currentPage == null) return;
                
                int tabIndex = -1;
                var pageName = currentPage.GetType().Name;
                
                // The mapping goes by class name, so renaming a page class silently leaves its tab
                // unselected. An index of -1 leaves the bar as it is.
                switch (pageName)
                {
                    case "SelectSysanixPage":
                        tabIndex = AppConstants.TAB_SCAN;
                        break;
                    case "MainPage":
                        tabIndex = AppConstants.TAB_CONTROL;
                        break;
                    case "HardwareModePage":
                        tabIndex = AppConstants.TAB_HWMODE;
                        break;
                    case "SettingsPage":
                        tabIndex = AppConstants.TAB_SETTINGS;
                        break;
                    case "SchedulerWindow":
                        tabIndex = AppConstants.TAB_SCHEDULE;
                        break;
                    case "HelpPage":
                        tabIndex = AppConstants.TAB_HELP;
                        break;
                }
                
                if (tabIndex >= 0 && tabIndex != TabBarControl.SelectedTab)
                {
                    // The tab is set silently so that syncing does not raise TabSelectionChanged
                    // and start another navigation.
                    TabBarControl.SetSelectedTabSilently(tabIndex);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Error updating tab bar for current page: {ex.Message}");
            }
        }
        
        private void NavigationService_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // The sync is deferred so it runs after the frame has finished updating Content.
            Dispatcher.BeginInvoke(new Action(() => UpdateTabBarForCurrentPage()));
        }
        
        #endregion
        // Implement remaining IControlManager methods
        public BluetoothEngine GetBluetoothEngine() => ble;
        public ZenbeTro.Engines.Battery.BatteryInfo GetBatteryInfo() => _batteryInfo;
        public BatteryEngine GetBatteryEngine() => batteryEngine;
        public ControlEngine GetControlEngine() => _controlEngine;
        public ZenbeTro.Services.IEnergyService GetEnergyService() => _energyService;
        public ZenbeTro.Pages.SelectSysanixPage GetSelectSysanixPage() => MainFrame?.Content as ZenbeTro.Pages.SelectSysanixPage;

        #region Shell cover

        /// <summary>
        /// Show a full-window cover above the pages and tab bar, disabling
        /// them until the cover is dismissed.
        /// </summary>
        internal void PresentShellCover(UIElement cover)
        {
            if (cover == null)
                return;

            // Focus is captured before the cover takes over. A second present overwrites it with
            // whatever had focus at that moment.
            _coverRestoreFocus = System.Windows.Input.Keyboard.FocusedElement as UIElement;
            cover.Focusable = true;
            // The host holds at most one cover; presenting a new one drops the previous one
            // without restoring its focus.
            ShellCoverHost.Children.Clear();
            ShellCoverHost.Children.Add(cover);
            SetShellBackgroundEnabled(false);
            ShellCoverHost.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Remove a cover shown by PresentShellCover and give focus back to
        /// the element that had it before.
        /// </summary>
        internal void DismissShellCover(UIElement cover)
        {
            // Only the cover currently hosted can dismiss; calls for any other element are ignored
            // and keep the background disabled.
            if (cover == null || !ShellCoverHost.Children.Contains(cover))
                return;

            ShellCoverHost.Children.Remove(cover);
            ShellCoverHost.Visibility = Visibility.Collapsed;
            SetShellBackgroundEnabled(true);

            var restoreFocus = _coverRestoreFocus;
            _coverRestoreFocus = null;
            // Focus returns only to an element that is still shown and enabled.
            if (restoreFocus != null && restoreFocus.IsVisible && restoreFocus.IsEnabled)
                restoreFocus.Focus();
        }

        internal bool IsShellCoverPresented => ShellCoverHost.Children.Count > 0;

        private void SetShellBackgroundEnabled(bool enabled)
        {
            MainFrame.IsEnabled = enabled;
            TabBarControl.IsEnabled = enabled;
        }

        #endregion


        // Bluetooth status banner lives inside this same Sysanix window - every
        // page (and the device-selection screen) sits under it, so a radio or
        // permission problem shows up wherever the user happens to be.
        private void UpdateBluetoothBanner(BluetoothAvailability availability)
        {
            // Any state not listed, including the available one, maps to the default tuple. Its
            // null title hides the banner.
            var (title, message, glyph, color, settingsUri) = availability switch
            {
                BluetoothAvailability.PermissionDenied => (
                    "Bluetooth permission needed",
                    "Sysanix needs Bluetooth to find your device.",
                    "\uE783",  // warning
                    Color.FromRgb(0xB9, 0x29, 0x2F),
                    (string?)"ms-settings:privacy-radios"),
                BluetoothAvailability.Off => (
                    "Bluetooth is off",
                    "Turn on Bluetooth so Sysanix can find your device.",
                    "\uE702",  // BluetoothIcon
                    Color.FromRgb(0x9C, 0x49, 0x00),
                    (string?)"ms-settings:bluetooth"),
                BluetoothAvailability.Unsupported => (
                    "Bluetooth not available",
                    "This device doesn't support the Bluetooth features Sysanix needs.",
                    "\uEA39",  // StatusErrorFull
                    Color.FromRgb(0x69, 0x69, 0x71),
                    (string?)null),
                _ => default((string?, string?, string?, Color, string?))
            };

            if (title == null)
            {
                BluetoothBanner.Visibility = Visibility.Collapsed;
                // The page is told on the hide path too, so it gives back the space it reserved
                // for the banner.
                ApplyBluetoothBannerToPage(MainFrame.Content);
                return;
            }

            BluetoothBanner.Background = new SolidColorBrush(color);
            BluetoothBannerTitle.Text = title;
            BluetoothBannerMessage.Text = message;
            BluetoothBannerGlyph.Text = glyph;
            // The settings URI is carried in Tag for the click handler to read. A null URI hides
            // the button.
            BluetoothBannerSettings.Tag = settingsUri;
            BluetoothBannerSettings.Visibility = settingsUri != null ? Visibility.Visible : Visibility.Collapsed;
            BluetoothBanner.Visibility = Visibility.Visible;

            // If a page is already loaded (banner raised after startup), tell it directly.
            ApplyBluetoothBannerToPage(MainFrame.Content);
        }

        private void MainFrame_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            ApplyBluetoothBannerToPage(e.Content);
        }

        private void ApplyBluetoothBannerToPage(object? content)
        {
            // Pages read this attached property to lay themselves out under the banner. Content
            // that is not a DependencyObject is skipped.
            if (content is DependencyObject dependencyObject)
                dependencyObject.SetValue(ZenbeTro.Services.Layout.ShellViewport.BluetoothBannerVisibleProperty,
                    BluetoothBanner.Visibility == Visibility.Visible);
        }

        private void BluetoothBannerSettings_Click(object sender, RoutedEventArgs e)
        {
            if (BluetoothBannerSettings.Tag is not string uri) return;
            // UseShellExecute is needed so a settings URI can launch, because .NET defaults it to
            // false. A failure is only logged.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
            catch (Exception ex) { LoggingHelper.Log($"Unable to open Bluetooth settings: {ex.Message}", nameof(MainWindow)); }
        }
    }
}
