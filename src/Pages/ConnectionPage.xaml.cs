/*
 * Shows details for the device connected when the page is built, and lets the user rename it,
 * disconnect, set its transmit power and request a factory reset. The constructor captures the
 * Bluetooth engine, device address, link generation and service UUID once. Each later action
 * checks ConnectionStillCurrent against those captured values, so a command never reaches a
 * different device or a newer link. Commands go through ExchangeAsync: a semaphore serialises
 * them, a single pending slot holds the request, and OnConnectionCommandReply completes it when a
 * matching reply arrives on the same address and generation after the write was armed. Loaded
 * subscribes to engine events and sends one power query; Unloaded or Close cancels work,
 * unsubscribes and fails any pending request.
 */
using ZenbeTro.Common;
using ZenbeTro.Engines;
using ZenbeTro.Engines.ManualSwitch;
using ZenbeTro.Extensions;
using ZenbeTro.Helpers;
using ZenbeTro.Services.Firmware;
using ZenbeTro.Settings.Structures;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZenbeTro.Pages
{
    public partial class ConnectionPage : Page, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Used for two separate waits in ExchangeAsync, first for the write outcome and then for
        /// the reply, so one exchange can take about 10 seconds before it returns without a reply.
        /// </summary>
        private const int CommandReplyTimeoutMs = 5000;
        /// <summary>
        /// Below this page height the cover card uses a tighter inset and the artwork shrinks from
        /// 100 to 64.
        /// </summary>
        private const double CompactHeightThreshold = 644;
        /// <summary>
        /// SessionCurrent in ExchangeAsync checks this before sending and again when the write is
        /// claimed, so no command goes out while either update flag is set.
        /// </summary>
        private static bool FirmwareUpdateInProgress() =>
            FirmwareUpdateGate.IsUpdating || ZenbeTro.Dialogs.FirmwareUpdateWindow.UpdateRunning;

        /// <summary>GATT service this connection is using, used to label the device and gate commands.</summary>
        private Guid? connectionServiceUuid;

        #region Device management commands

        /* One request at a time: a single slot holds the in-flight command's match predicate
           and the shared semaphore serialises exchanges, so every reply that arrives is
           attributable to exactly one command. */
        private readonly object commandLock = new object();
        /// <summary>
        /// Initial and maximum count are both 1, so only one ExchangeAsync runs between WaitAsync
        /// and Release at a time; later callers queue or leave on cancellation.
        /// </summary>
        private readonly SemaphoreSlim commandSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guarded by commandLock. ExchangeAsync sets it, and a matching reply or
        /// FailAllPendingCommands clears it. It is null while the running command expects no reply.
        /// </summary>
        private CommandRequest pendingCommand;
        /// <summary>
        /// A new source is created on each Loaded. Its token goes to every exchange, and it is
        /// cancelled on unload, close or link loss.
        /// </summary>
        private CancellationTokenSource commandLifetime;
        /// <summary>
        /// Non-null only while a reset request and its reconnect wait run. It disables the reset
        /// button and stops the disconnect handler from closing the cover card during the expected
        /// drop.
        /// </summary>
        private CancellationTokenSource resetObservation;
        /// <summary>
        /// ConnectionStillCurrent returns false while this is false, so no command runs before
        /// Loaded or after Unloaded.
        /// </summary>
        private bool commandsLoaded;

        // Confirmed hardware state. Null until a device confirms it; the button starts disabled.
        private int? txPowerLevel;
        /// <summary>
        /// Limits QueryTxPowerOnceAsync to one query per load; ShutdownCommands clears it.
        /// </summary>
        private bool poweQuerySent;

        /// <summary>
        /// Stays gray until UpdateArtwork replaces it with a frozen brush chosen by service.
        /// </summary>
        private Brush connectionAccent = Brushes.Gray;
        public Brush ConnectionAccent
        {
            get => connectionAccent;
            private set { connectionAccent = value; NotifyPropertyChanged(nameof(ConnectionAccent)); }
        }

        private string connectionArtwork;
        public string ConnectionArtwork
        {
            get => connectionArtwork;
            private set { connectionArtwork = value; NotifyPropertyChanged(nameof(ConnectionArtwork)); }
        }

        /// <summary>
        /// OnConnectionSizeChanged switches this between 100 and 64.
        /// </summary>
        private double compactArtworkSize = 100;
        public double CompactArtworkSize
        {
            get => compactArtworkSize;
            private set { compactArtworkSize = value; NotifyPropertyChanged(nameof(CompactArtworkSize)); }
        }

        /// <summary>
        /// The dash means no reading. UpdateRssi replaces it only when the scan record has a
        /// nonzero RSSI.
        /// </summary>
        private string rssiText = "—";
        public string RssiText
        {
            get => rssiText;
            private set { rssiText = value; NotifyPropertyChanged(nameof(RssiText)); }
        }

        /// <summary>
        /// Shows the dash until a reply confirms a level.
        /// </summary>
        public string TxPowerText => txPowerLevel.HasValue ? txPowerLevel.Value.ToString() : "—";
        /// <summary>
        /// The power buttons stay disabled until a power query succeeds and turn off again when the
        /// link drops.
        /// </summary>
        public bool CanSetTxPower => hasLiveConnection && txPowerLevel.HasValue;
        /// <summary>
        /// Each level 0 to 3 has its own flag so each button can bind its checked state; all four
        /// are false while no level is confirmed.
        /// </summary>
        public bool IsTxPower0 => txPowerLevel == 0;
        public bool IsTxPower1 => txPowerLevel == 1;
        public bool IsTxPower2 => txPowerLevel == 2;
        public bool IsTxPower3 => txPowerLevel == 3;
        /// <summary>
        /// False while a reset runs. Otherwise it needs the live link, a confirmed power level and
        /// device command support.
        /// </summary>
        public bool CanResetDevice => resetObservation == null && SupportsResetOnLink;
        private bool SupportsResetOnLink =>
            hasLiveConnection && txPowerLevel.HasValue && SupportsDeviceCommands;

        /// <summary>Firmware 19 or later on a service that accepts device commands.</summary>
        private bool SupportsDeviceCommands
        {
            get
            {
                // Example: version 18 gives false on any service. Version 19 gives true when the
                // service string equals one of the two listed UUIDs or LaptopGate accepts it. No
                // version or no captured service gives false.
                int? version = App.ControlEngine?.FirmwareVersionThisConnection;
                if (version == null || version.Value < 19 || connectionServiceUuid == null) return false;
                var service = connectionServiceUuid.Value;
                return string.Equals(service.ToString(), "0000ffd2-0000-1000-8000-00805f9b34fb",
                           StringComparison.OrdinalIgnoreCase)
                    || string.Equals(service.ToString(), "0000ffd3-0000-1000-8000-00805f9b34fb",
                           StringComparison.OrdinalIgnoreCase)
                    || Engines.Passthrough.LaptopGate.IsLaptopService(service);
            }
        }

        private string operationMessage = "";
        public string OperationMessage
        {
            get => operationMessage;
            private set { operationMessage = value; NotifyPropertyChanged(nameof(OperationMessage)); }
        }

        /// <summary>
        /// Describes the one command in flight. The predicate decides whether a reply belongs to
        /// it, and Address and Generation tie it to the link that sent it.
        /// </summary>
        private sealed class CommandRequest
        {
            public CommandRequest(Func<string, string, bool> matchReply, ulong address, long generation)
            {
                MatchReply = matchReply;
                Address = address;
                Generation = generation;
            }

            public Func<string, string, bool> MatchReply { get; }
            public ulong Address { get; }
            public long Generation { get; }
            /// <summary>
            /// Set when the write is claimed. Replies stamped earlier are ignored, so a reply that
            /// arrived before the send cannot complete the request.
            /// </summary>
            public DateTime? ArmedUtc { get; set; }
            /// <summary>
            /// RunContinuationsAsynchronously keeps the awaiting ExchangeAsync code from running on
            /// the thread that sets the result, such as the engine's reply callback.
            /// </summary>
            public TaskCompletionSource<string> Completion { get; } = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Switches the page into the detached cover card layout, moving the body into the card.
        /// </summary>
        internal void EnterCoverMode()
        {
            // Entering is one-way and refused after Close, so the body is moved and the size
            // handler registered only once.
            if (coverMode || isClosed) return;
            coverMode = true;
            Background = null;
            // A WPF element can have only one logical parent, so the body is detached from its
            // standalone host before the scroll viewer takes it.
            PageBodyHost.Child = null;               // release the standalone body host
            CoverScroll.Content = BodyRoot;          // the body scrolls inside the card
            PageLayout.Visibility = Visibility.Collapsed;
            CardHost.Visibility = Visibility.Visible;      // the detached cover panel
            // From here on, the card is re-sized every time the page size changes.
            SizeChanged += OnCoverSizeChanged;
            ApplyCoverLayout();
        }

        /// <summary>
        /// Stops listening to the connection and cancels any in-flight command.
        /// </summary>
        public void Close()
        {
            // Close is idempotent. Once isClosed is set, every handler and ConnectionStillCurrent
            // bail out.
            if (isClosed) return;
            isClosed = true;
            if (subscribedBle != null)
            {
                // Removes the cover-mode disconnect subscription; ShutdownCommands removes the
                // command subscriptions.
                subscribedBle.OnSysanixConnectionChanged -= OnSysanixConnectionChanged;
                subscribedBle = null;
            }
            ShutdownCommands();
        }

        private void OnCoverSizeChanged(object sender, SizeChangedEventArgs e) => ApplyCoverLayout();

        /// <summary>
        /// Keeps the cover card inside the window: width tracks the window, height follows the
        /// window height, and the card's own scroll takes over when content doesn't fit.
        /// </summary>
        private void ApplyCoverLayout()
        {
            if (!coverMode || CardHost == null) return;
            double width = ActualWidth;
            double height = ActualHeight;
            // Sizes are zero before the first layout pass, so nothing is applied until they are
            // known.
            if (width <= 0 || height <= 0) return;
            bool compact = height < CompactHeightThreshold;

            // Example: a 1000-wide window gives min(400, 952) = 400, and a 300-wide window gives
            // 300 − 48 = 252. Math.Max keeps the width from going negative in windows narrower
            // than 48.
            CardHost.Width = Math.Max(0, Math.Min(CoverCardWidth, width - 2 * CardEdgeMargin));
            // Example: height 800 is not compact, so the card is 682 high with a 30 top margin.
            // Height 600 is compact, giving 576 with no margin.
            CardHost.Height = Math.Max(0, height - (compact ? 24 : 118));
            // Cleared so that no maximum caps the explicit Height.
            CardHost.MaxHeight = double.PositiveInfinity;
            CardHost.Margin = compact ? new Thickness(0) : new Thickness(0, 30, 0, 0);
        }

        #endregion

        /// <summary>
        /// Raised for the host to close the cover card, either after a confirmed disconnect in
        /// cover mode or when the link drops outside a reset.
        /// </summary>
        public event Action CloseRequested;

        #region Properties

        private string deviceName;
        public string DeviceName
        {
            get => deviceName;
            // Also raises IsRenameEnabled, because that value depends on the name.
            set { deviceName = value; NotifyPropertyChanged(nameof(DeviceName)); NotifyPropertyChanged(nameof(IsRenameEnabled)); }
        }

        private string macAddress;
        public string MACAddress
        {
            get => macAddress;
            set { macAddress = value; NotifyPropertyChanged(nameof(MACAddress)); }
        }

        private string deviceType;
		/// <summary>
		/// Device Type, such as "Sysanix A", "Sysanix Laptops" or "Sysanix Founder Edition"
		/// </summary>
        public string DeviceType
        {
            get => deviceType;
            set { deviceType = value; NotifyPropertyChanged(nameof(DeviceType)); }
        }

        private string hardwareVersion;
        public string HardwareVersion
        {
            get => hardwareVersion;
            set { hardwareVersion = value; NotifyPropertyChanged(nameof(HardwareVersion)); }
        }

        private string firmwareVersion;
        public string FirmwareVersion
        {
            get => firmwareVersion;
            set { firmwareVersion = value; NotifyPropertyChanged(nameof(FirmwareVersion)); }
        }

        private string connectionStatus;
        public string ConnectionStatus
        {
            get => connectionStatus;
            set { connectionStatus = value; NotifyPropertyChanged(nameof(ConnectionStatus)); }
        }

        /// <summary>
        /// Renaming is blocked only for a device named "Sysanix Laptops" that is not on a laptop
        /// service.
        /// </summary>
        public bool IsRenameEnabled =>
            hasLiveConnection && (!string.Equals(DeviceName, "Sysanix Laptops", StringComparison.OrdinalIgnoreCase)
                                  || Engines.Passthrough.LaptopGate.IsLaptopService(connectionServiceUuid));
        public bool IsDisconnectEnabled => hasLiveConnection;

        #endregion

        private readonly IPageManager _pageManager;
        private readonly IDeviceManager _deviceManager;
        private readonly SettingsManager settingsManager;
        /// <summary>
        /// Shared state read in the constructor for the current device address, its settings and
        /// the version strings.
        /// </summary>
        private VariablesSingleton vars = VariablesSingleton.Instance;
        /// <summary>
        /// Each user action sets this while it runs, so a second click is ignored instead of
        /// overlapping; it is cleared in finally.
        /// </summary>
        private bool busy;
        private bool coverMode;
        private bool isClosed;
        private BluetoothEngine subscribedBle;
        private readonly BluetoothEngine connectionBle;
        private readonly ulong connectionAddress;
        /// <summary>
        /// Generation of the link at construction. Checks and replies tied to another generation
        /// are rejected.
        /// </summary>
        private readonly long connectionGeneration;
        private const double CardEdgeMargin = 24;
        private const double CoverCardWidth = 400;
        /// <summary>
        /// Set in the constructor and cleared when the link drops; no shown code sets it back to
        /// true.
        /// </summary>
        private bool hasLiveConnection;

        public ConnectionPage(IPageManager pageManager, IDeviceManager deviceManager, SettingsManager settingsManager)
        {
            _pageManager = pageManager;
            _deviceManager = deviceManager;
            this.settingsManager = settingsManager;
            InitializeComponent();
            DataContext = this;
            // All link identity is captured here once. Later checks compare against these values
            // instead of re-reading them.
            connectionBle = App.BluetoothEngine;
            connectionAddress = vars.CurrentDeviceAddress;
            connectionGeneration = connectionBle?.ConnectionGeneration ?? 0;
            connectionServiceUuid = connectionBle?.ConnectedServiceUuid;

            string name = vars.settings.DeviceName;

            // The page is live only when the engine is connected and its current address is the
            // same device as the one in shared state; otherwise every field shows a dash.
            this.hasLiveConnection = connectionBle != null
                && connectionBle.IsConnected
                && ActiveDeviceAddress.IsSameDevice(connectionAddress, connectionBle.currentDeviceAddress);
            if (hasLiveConnection)
            {
                DeviceName = name;
                MACAddress = BluetoothEngine.MacToHex(connectionAddress);
                DeviceType = ProductLabelForService(connectionBle.ConnectedServiceUuid);
                HardwareVersion = vars.HardwareVersion;
                FirmwareVersion = vars.FirmwareVersion;
                ConnectionStatus = "Connected";
            }
            else
            {
                DeviceName = "—";
                MACAddress = "—";
                DeviceType = "—";
                HardwareVersion = "—";
                FirmwareVersion = "—";
                ConnectionStatus = "Disconnected";
            }
            // The expression-bodied property has no setter to raise this, so it is raised once
            // after hasLiveConnection is known.
            NotifyPropertyChanged(nameof(IsDisconnectEnabled));
            // The back command goes through the page manager. It is skipped when the header
            // element is absent.
            if (ConnectionHeader != null)
                ConnectionHeader.BackButtonCommand = () => _pageManager.Back();

            // This only sets artwork and RSSI and registers Loaded and Unloaded. Subscriptions and
            // the power query wait for Loaded.
            InitializeCommands();
        }

        private static string ProductLabelForService(Guid? serviceUuid)
        {
            // The GUID's lowercase dashed string form is compared case-insensitively. Null or
            // unmatched services fall back to the generic label.
            if (serviceUuid != null)
            {
                var service = serviceUuid.Value;
                string serviceString = service.ToString();
                if (string.Equals(serviceString, "0000ffd1-0000-1000-8000-00805f9b34fb", StringComparison.OrdinalIgnoreCase))
                    return "Sysanix A";
                if (string.Equals(serviceString, "0000ffd2-0000-1000-8000-00805f9b34fb", StringComparison.OrdinalIgnoreCase))
                    return "Sysanix C";
                if (string.Equals(serviceString, "0000ffd3-0000-1000-8000-00805f9b34fb", StringComparison.OrdinalIgnoreCase))
                    return "Sysanix C 100W";
                // Runs after the three fixed UUID checks, so those services are labelled by their
                // explicit matches first.
                if (DesktopChargingPolicy.IsLaptopService(service))
                    return "Sysanix Laptops";
                if (string.Equals(serviceString, "0000ffe0-0000-1000-8000-00805f9b34fb", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(serviceString, "0000ffd0-0000-1000-8000-00805f9b34fb", StringComparison.OrdinalIgnoreCase))
                    return "Sysanix Founder Edition";
            }

            return "Sysanix";
        }

        /// <summary>
        /// In an async void handler an escaping exception would surface on the dispatcher, so
        /// everything is caught and logged.
        /// </summary>
        private async void BackButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await _pageManager.Back();
            }
            catch (Exception ex) { try { LoggingHelper.Log("BackButton_Click failed: " + ex.Message); } catch { } }
        }

        private async void Rename_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (busy || isClosed) return;
                // Explains the refusal instead of ignoring the click.
                if (!IsRenameEnabled)
                {
                    var window = Window.GetWindow(this);
                    if (window != null)
                        new Dialogs.CustomMessageBox("Rename Not Permitted", "Renaming a Sysanix Laptops device is not permitted due to Windows OS constraints.") { Owner = window }.ShowDialog();
                    return;
                }
                busy = true;
                try
                {
                    // Checked again after the dialog below, because the link can change while the
                    // user types.
                    if (!ConnectionStillCurrent())
                        return;
                    string currentName = DeviceName;
                    string newName = await InputNewDeviceName(currentName);
                    // An empty result means the dialog was cancelled or no window was found. An
                    // unchanged name sends nothing.
                    if (string.IsNullOrEmpty(newName) || newName == currentName)
                        return;
                    if (!ConnectionStillCurrent())
                        return;
                    await RenameDeviceAsync(newName);
                }
                finally { busy = false; }
            }
            catch (Exception ex) { try { LoggingHelper.Log("Rename_Clicked failed: " + ex.Message); } catch { } }
        }

        private async void Disconnect_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (busy || isClosed) return;
                busy = true;
                try
                {
                    if (!ConnectionStillCurrent())
                        return;
                    if (await DialogExtensions.AskYesNoDialog(this, "Are you sure you want to disconnect?"))
                    {
                        if (!ConnectionStillCurrent())
                            return;
                        // After disconnecting, the page returns to the selection page only if the
                        // same engine is now idle, so a connection started meanwhile keeps its
                        // page.
                        await _deviceManager.DisconnectFromDevice();
                        var currentEngine = App.BluetoothEngine;
                        if (!isClosed && ReferenceEquals(currentEngine, connectionBle)
                            && currentEngine is { IsConnected: false, ConnectionInProgress: false })
                            await _pageManager.BackToPage(nameof(SelectSysanixPage));
                        // In cover mode the card closes after a confirmed disconnect, whether or
                        // not navigation happened.
                        if (coverMode && !isClosed)
                            CloseRequested?.Invoke();
                    }
                }
                finally { busy = false; }
            }
            catch (Exception ex) { try { LoggingHelper.Log("Disconnect_Clicked failed: " + ex.Message); } catch { } }
        }


        private void KnownDevices_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (isClosed) return;
                // Modal; its result is not read.
                var dialog = new Dialogs.KnownDevicesDialog
                {
                    Owner = Window.GetWindow(this)
                };

                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                try
                {
                    LoggingHelper.Log($"KnownDevices_Clicked failed: {ex.Message}");
                }
                catch { }
            }
        }

        private async Task<string> InputNewDeviceName(string currentDeviceName)
        {
            // Completed by the dialog callback or else by the finally, so the caller always gets a
            // string.
            var tcs = new TaskCompletionSource<string>();

            try
            {
                await this.Dispatcher.SafeInvokeAsync(async () =>
                {
                    var window = Window.GetWindow(this);
                    if (window == null)
                    {
                        LoggingHelper.Log("Window was null");
                        tcs.TrySetResult("");
                        return;
                    }

                    var dlg = new Dialogs.RenameSysanixDialog(window, currentDeviceName);
                    string result = await dlg.ShowDialogAsync();
                    tcs.TrySetResult(result);
                });
            }
            finally
            {
                // TrySetResult keeps only the first value, so this empty name takes effect only if
                // the invoke path set no result.
                tcs.TrySetResult("");
            }

            return await tcs.Task;
        }

        /// <summary>
        /// Subscribed only in cover mode. A drop closes the card unless a reset is in progress.
        /// </summary>
        private void OnSysanixConnectionChanged(object sender, string sysanixDescription, bool isConnected)
        {
            if (isConnected) return;
            // Engine events may arrive off the UI thread, so the close runs on the dispatcher and
            // re-checks isClosed there.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!isClosed && resetObservation == null)
                    CloseRequested?.Invoke();
            }));
        }

        #region Command transaction

        private void InitializeCommands()
        {
            UpdateArtwork();
            UpdateRssi();
            // Loaded and Unloaded can fire more than once as the page moves between hosts;
            // commandsLoaded pairs them.
            Loaded += CommandsLoaded;
            Unloaded += CommandsUnloaded;
        }

        private void CommandsLoaded(object sender, RoutedEventArgs e)
        {
            if (isClosed || commandsLoaded) return;
            commandsLoaded = true;
            // A fresh source for each load, because unload cancelled the previous one.
            commandLifetime = new CancellationTokenSource();
            SizeChanged += OnConnectionSizeChanged;
            // The cover close handler is subscribed only if cover mode was entered before loading.
            if (coverMode && connectionBle != null)
            {
                connectionBle.OnSysanixConnectionChanged += OnSysanixConnectionChanged;
                subscribedBle = connectionBle;
            }

            if (connectionBle != null)
            {
                connectionBle.ConnectionCommandReplyReceived += OnConnectionCommandReply;
                connectionBle.OnSysanixConnectionChanged += OnCommandLinkChanged;
            }

            // Fire-and-forget; the method catches and logs its own exceptions.
            if (hasLiveConnection) _ = QueryTxPowerOnceAsync();
        }

        private void CommandsUnloaded(object sender, RoutedEventArgs e) => ShutdownCommands();

        private void ShutdownCommands()
        {
            // Clearing this first makes ConnectionStillCurrent false, so exchanges in flight stop
            // at their next check.
            commandsLoaded = false;
            poweQuerySent = false;            // allow a fresh query after the next connect
            // Cancelling ends any queued or waiting exchange; cancelling resetObservation ends the
            // reconnect wait.
            commandLifetime?.Cancel();
            resetObservation?.Cancel();
            if (subscribedBle != null)
            {
                subscribedBle.OnSysanixConnectionChanged -= OnSysanixConnectionChanged;
                subscribedBle = null;
            }
            SizeChanged -= OnConnectionSizeChanged;

            if (connectionBle != null)
            {
                connectionBle.ConnectionCommandReplyReceived -= OnConnectionCommandReply;
                connectionBle.OnSysanixConnectionChanged -= OnCommandLinkChanged;
            }

            // A waiting reply completes with null, so its awaiter returns without a reply instead
            // of running to the timeout.
            FailAllPendingCommands();
        }

        /// <summary>
        /// Example: height 600 gives 64, height 700 gives 100, and height 0 (not yet laid out)
        /// gives 100.
        /// </summary>
        private void OnConnectionSizeChanged(object sender, SizeChangedEventArgs e) =>
            CompactArtworkSize = ActualHeight > 0 && ActualHeight < CompactHeightThreshold ? 64 : 100;

        private void UpdateArtwork()
        {
            string artwork = null;
            // Services outside the list get this default accent and no artwork.
            string accent = "#FF8E8E93";
            if (connectionServiceUuid is Guid service)
            {
                string serviceString = service.ToString();
                if (string.Equals(serviceString, "0000ffd1-0000-1000-8000-00805f9b34fb", StringComparison.OrdinalIgnoreCase))
                {
                    artwork = "ffd1.png";
                    accent = "#FFFFD60A";
                }
                else if (string.Equals(serviceString, "0000ffd2-0000-1000-8000-00805f9b34fb", StringComparison.OrdinalIgnoreCase))
                {
                    artwork = "ffd2.png";
                    accent = "#FF30D158";
                }
                else if (string.Equals(serviceString, "0000ffd3-0000-1000-8000-00805f9b34fb", StringComparison.OrdinalIgnoreCase))
                {
                    artwork = "ffd3.png";
                    accent = "#FF30D158";
                }
                else if (Engines.Passthrough.LaptopGate.IsLaptopService(service))
                {
                    artwork = "ffe6.png";
                    accent = "#FFBF5AF2";
                }
            }
            // Builds a WPF pack URI to a product image compiled into the application.
            ConnectionArtwork = artwork == null
                ? null
                : "pack://application:,,,/ZenbeTro;component/Images/Products/" + artwork;
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(accent));
            // A frozen brush is read-only and usable from any thread.
            brush.Freeze();
            ConnectionAccent = brush;
        }

        private void UpdateRssi()
        {
            // Looks up the scan record for the captured address. Example: RSSI −67 shows "-67
            // dBm", while a missing record or an RSSI of 0 shows the dash.
            var record = connectionBle?.SysanixDevices?.FirstOrDefault(d => d.deviceAddress == connectionAddress);
            RssiText = record is { RSSI: var rssi } && rssi != 0 ? $"{rssi} dBm" : "—";
        }

        /// <summary>
        /// May run on an engine thread. Cancellation and failing the pending command happen at
        /// once, and the bound state is updated on the dispatcher.
        /// </summary>
        private void OnCommandLinkChanged(object sender, string sysanixDescription, bool isConnected)
        {
            if (isConnected) return;
            commandLifetime?.Cancel();
            FailAllPendingCommands();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (isClosed) return;
                hasLiveConnection = false;
                ConnectionStatus = "Disconnected";
                NotifyPropertyChanged(nameof(IsRenameEnabled));
                NotifyPropertyChanged(nameof(IsDisconnectEnabled));
                NotifyPropertyChanged(nameof(CanSetTxPower));
                NotifyPropertyChanged(nameof(CanResetDevice));
            }));
        }

        /// <summary>
        /// Runs on the engine's callback thread and only reads and clears the slot under the lock.
        /// </summary>
        private void OnConnectionCommandReply(string command, string data, Engines.ChargingProfileRecorder.BleSession session)
        {
            if (command == null) return;

            CommandRequest completed = null;
            lock (commandLock)
            {
                var active = pendingCommand;
                // Every condition must hold: the request is armed, the link is current, the
                // predicate matches, address and generation equal the request's, the reply arrived
                // after arming, and a POWE reply carries a valid level. Example: armed at T, a "2"
                // stamped T−5 ms is ignored and a later one completes it.
                if (active?.ArmedUtc is { } armed
                    && ConnectionStillCurrent()
                    && active.MatchReply(command, data)
                    && active.Address == session.Address
                    && active.Generation == session.Generation
                    && session.ArrivedUtc >= armed
                    && (command != "POWE" || TryParsePowLevel(data, out _)))
                {
                    completed = active;
                    pendingCommand = null;
                }
            }

            // The result is set outside the lock, and the awaiter resumes asynchronously.
            completed?.Completion.TrySetResult(data);
        }

        private void FailAllPendingCommands()
        {
            lock (commandLock)
            {
                // A null result means "no reply" to ExchangeAsync and its callers.
                pendingCommand?.Completion.TrySetResult(null);
                pendingCommand = null;
            }
        }

        /// <summary>
        /// Returns the write outcome and the matching reply. The reply is null on no match,
        /// timeout, cancellation or link change. Order: take the semaphore, check the session, fill
        /// the pending slot, send with a claim callback, await the write outcome, then await the
        /// reply.
        /// </summary>
        private async Task<(ManualWriteResult Written, string Reply)> ExchangeAsync(
            string command,
            Func<string, string, bool> match,
            CancellationToken cancellation,
            Func<bool> compatible = null)
        {
            try
            {
                // Cancellation while queued returns NotWritten without touching the pending slot.
                await commandSemaphore.WaitAsync(cancellation);
            }
            catch (OperationCanceledException)
            {
                return (ManualWriteResult.NotWritten, null);
            }
            try
            {
                // Evaluated here and again inside the claim when the engine is about to write, so
                // a link change between queuing and sending stops the write.
                bool SessionCurrent() => !cancellation.IsCancellationRequested
                    && ConnectionStillCurrent()
                    && !FirmwareUpdateInProgress()
                    && (compatible == null || compatible());

                if (!SessionCurrent())
                    return (ManualWriteResult.NotWritten, null);
                // A null match means no reply is expected; only the write outcome is awaited.
                var request = match == null
                    ? null
                    : new CommandRequest(match, connectionAddress, connectionGeneration);
                // Filled before sending so a fast reply finds the slot. Until arming,
                // OnConnectionCommandReply still ignores it.
                lock (commandLock) { pendingCommand = request; }

                var ticket = new ManualSwitchCommand(command);
                try
                {
                    // The claim callback passes SessionCurrent and ArmReplyCapture to the ticket,
                    // so arming is tied to the ticket's claim of the write. The send itself gets
                    // CancellationToken.None; cancellation acts through the ticket wait below.
                    _ = connectionBle.SendString(command, CancellationToken.None, "connectionPage",
                        () => ticket.TryClaim(SessionCurrent, () => ArmReplyCapture(request)),
                        ticket.ReportOutcome).ContinueWith(t =>
                    {
                        // OnlyOnFaulted limits logging to a faulted send.
                        try { LoggingHelper.Log($"ConnectionPage send failed: {t.Exception?.GetBaseException().Message}"); } catch { }
                    }, TaskContinuationOptions.OnlyOnFaulted);
                }
                catch (Exception ex)
                {
                    try { LoggingHelper.Log($"ConnectionPage send failed: {ex.Message}"); } catch { }
                    // A send that throws at once is reported to the ticket as abandoned and not
                    // written.
                    ticket.Abandon();
                    ticket.ReportOutcome(false);
                }

                // First wait: up to 5 s for the write outcome.
                var written = await ticket.AwaitAsync(
                    TimeSpan.FromMilliseconds(CommandReplyTimeoutMs), cancellation);
                // Any outcome but Written, or a command with no reply predicate, returns here
                // without waiting for a reply.
                if (written != ManualWriteResult.Written || request == null)
                    return (written, null);

                try
                {
                    // Second wait: up to 5 s for OnConnectionCommandReply or
                    // FailAllPendingCommands to complete the request.
                    var reply = await request.Completion.Task.WaitAsync(
                        TimeSpan.FromMilliseconds(CommandReplyTimeoutMs), cancellation);
                    return (written, reply);
                }
                catch (TimeoutException) { return (written, null); }
                catch (OperationCanceledException) { return (written, null); }
            }
            finally
            {
                // The slot is cleared before the semaphore is released, so a late reply to this
                // command can never match the next one.
                FailAllPendingCommands();
                commandSemaphore.Release();
            }
        }

        /// <summary>
        /// The stamp is written under the lock, so the reply handler sees either no time or the
        /// final one.
        /// </summary>
        private void ArmReplyCapture(CommandRequest request)
        {
            lock (commandLock)
            {
                if (request != null) { request.ArmedUtc = DateTime.UtcNow; }
            }
        }

        /// <summary>
        /// Accepts exactly one character from '0' to '3'. Example: "2" gives 2; "4", "12", "" or
        /// null give false with level 0.
        /// </summary>
        private static bool TryParsePowLevel(string data, out int level)
        {
            level = 0;
            if (data == null || data.Length != 1) return false;
            if (data[0] < '0' || data[0] > '3') return false;
            level = data[0] - '0';
            return true;
        }

        /// <summary>
        /// Called only with a level parsed from a reply. It raises every property that depends on
        /// txPowerLevel.
        /// </summary>
        private void ApplyConfirmedTxPower(int level)
        {
            txPowerLevel = level;
            NotifyPropertyChanged(nameof(TxPowerText));
            NotifyPropertyChanged(nameof(IsTxPower0));
            NotifyPropertyChanged(nameof(IsTxPower1));
            NotifyPropertyChanged(nameof(IsTxPower2));
            NotifyPropertyChanged(nameof(IsTxPower3));
            NotifyPropertyChanged(nameof(CanSetTxPower));
            NotifyPropertyChanged(nameof(CanResetDevice));
        }

        /// <summary>
        /// poweQuerySent is set before the first await, so a second load cannot start another
        /// query.
        /// </summary>
        private async Task QueryTxPowerOnceAsync()
        {
            if (poweQuerySent) return;
            poweQuerySent = true;
            try
            {
                if (!ConnectionStillCurrent())
                    return;
                // Both the predicate and the reply handler's POWE check need a valid level, so an
                // unparsable reply never completes the request.
                var (_, reply) = await ExchangeAsync("AT+POWE?",
                    (cmd, data) => cmd == "POWE" && TryParsePowLevel(data, out _), commandLifetime.Token);
                if (!TryParsePowLevel(reply, out int level))
                    return;
                // The link can change during the wait, and a level from an old link is not
                // applied.
                if (!ConnectionStillCurrent())
                    return;
                ApplyConfirmedTxPower(level);
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log("QueryTxPowerOnceAsync failed: " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// The button's Tag holds the level as a string.
        /// </summary>
        private async void TxPower_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (busy || isClosed || !CanSetTxPower) return;
                // Example: Tag "3" requests level 3 and sends "AT+POWE3". A missing or non-string
                // Tag stops here.
                if (!TryParsePowLevel((sender as FrameworkElement)?.Tag as string, out int requestedLevel))
                    return;
                // Clicking the level already confirmed sends nothing.
                if (txPowerLevel == requestedLevel) return;
                busy = true;
                try
                {
                    if (!ConnectionStillCurrent())
                        return;
                    OperationMessage = "";
                    // The predicate accepts only a reply equal to the requested digit, so any echo
                    // of another level is left to time out.
                    var (_, reply) = await ExchangeAsync($"AT+POWE{requestedLevel}",
                        (cmd, data) => cmd == "POWE" && data == requestedLevel.ToString(),
                        commandLifetime.Token);
                    if (!ConnectionStillCurrent())
                        return;
                    // Confirmation must come from the reply; without one the stored level is left as it was.
                    if (!TryParsePowLevel(reply, out int confirmedLevel))
                    {
                        OperationMessage = "The device did not confirm the new power level.";
                        return;
                    }
                    ApplyConfirmedTxPower(confirmedLevel);
                    OperationMessage = confirmedLevel == requestedLevel
                        ? $"Transmit power set to level {confirmedLevel}."
                        : $"The device reports level {confirmedLevel}.";
                }
                finally { busy = false; }
            }
            catch (Exception ex) { try { LoggingHelper.Log("TxPower_Click failed: " + ex.Message); } catch { } }
        }

        /// <summary>
        /// Order: confirmation dialog, a reset write with no reply expected, then a wait of up to
        /// 30 s for the same device to reconnect.
        /// </summary>
        private async void ResetDevice_Clicked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (busy || isClosed || !CanResetDevice) return;
                busy = true;
                try
                {
                if (!ConnectionStillCurrent())
                    return;
                if (!await DialogExtensions.AskYesNoDialog(this,
                        "Reset this Sysanix to its factory defaults? This clears its settings and schedules. It will restart and may need to be connected again."))
                    return;
                // Checked again after the dialog, since the link or power state may have changed
                // while it was open.
                if (!ConnectionStillCurrent() || !CanResetDevice)
                    return;

                // The inner finally clears resetObservation before this source is disposed at the
                // end of the block.
                using var observation = new CancellationTokenSource();
                resetObservation = observation;
                NotifyPropertyChanged(nameof(CanResetDevice));
                OperationMessage = "Requesting reset…";
                try
                {
                    // No reply predicate, because the device restarts and only the write outcome
                    // can be checked. The compatible check keeps the write conditional on reset
                    // support when it is claimed.
                    var (written, _) = await ExchangeAsync("AT+RESE", null, commandLifetime.Token,
                        () => SupportsResetOnLink);
                    // Set when ShutdownCommands cancels the observation during unload or close; no
                    // messages are shown after that.
                    if (observation.IsCancellationRequested) return;
                    if (written == ManualWriteResult.NotWritten)
                    {
                        OperationMessage = "The reset command could not be sent.";
                        return;
                    }
                    // Any outcome other than NotWritten and Written is reported as unconfirmed and
                    // still waits for the reconnect.
                    OperationMessage = written == ManualWriteResult.Written
                        ? "Reset requested. Waiting for Sysanix to reconnect…"
                        : "Reset write unconfirmed. Waiting for Sysanix to reconnect…";
                    await ObserveResetReconnectAsync(observation.Token);
                }
                finally
                {
                    resetObservation = null;
                    NotifyPropertyChanged(nameof(CanResetDevice));
                }
                return;
                }
                finally
                {
                    busy = false;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { try { LoggingHelper.Log("ResetDevice_Clicked failed: " + ex.Message); } catch { } }
        }

        /// <summary>
        /// Polls every 200 ms for up to 30 s. It stops early with a message when the engine
        /// instance is replaced, when a current link belongs to a different device, or when
        /// DeviceConnectionPolicy reports the same device on a new link.
        /// </summary>
        private async Task ObserveResetReconnectAsync(CancellationToken cancellationToken)
        {
            var elapsed = Stopwatch.StartNew();
            while (elapsed.Elapsed < TimeSpan.FromSeconds(30))
            {
                // Throws when the page is unloaded; the caller's catch for
                // OperationCanceledException swallows it.
                cancellationToken.ThrowIfCancellationRequested();
                // Generation and address are read as a pair, and IsCurrentLink checks that they
                // belong to the same current link.
                long observedGeneration = connectionBle.ConnectionGeneration;
                ulong observedAddress = connectionBle.currentDeviceAddress;
                bool observedLink = connectionBle.IsCurrentLink(observedAddress, observedGeneration);
                if (!ReferenceEquals(connectionBle, App.BluetoothEngine)
                    || (observedLink && !ActiveDeviceAddress.IsSameDevice(connectionAddress, observedAddress)))
                {
                    OperationMessage = "The connection changed before this Sysanix returned.";
                    return;
                }
                if (DeviceConnectionPolicy.IsSameDeviceOnNewLink(
                        connectionAddress, connectionGeneration, observedAddress, observedGeneration,
                        observedLink))
                {
                    ConnectionStatus = "Connected";
                    OperationMessage = "Sysanix reconnected after the reset request.";
                    return;
                }

                // Task.Delay with the token also throws on cancellation, ending the loop promptly.
                await Task.Delay(200, cancellationToken);
            }

            OperationMessage = "The wait for Sysanix to reconnect timed out.";
        }

        /// <summary>
        /// Without device command support the name is only saved locally. Otherwise it is
        /// validated, sent as AT+NAME, and saved only when the reply echoes the exact name.
        /// </summary>
        private async Task RenameDeviceAsync(string rawName)
        {
            if (!ConnectionStillCurrent())
                return;
            if (!SupportsDeviceCommands)
            {
                // Only the stored settings and the shown name change here; nothing is sent to the
                // device.
                SetDeviceName(rawName);
                OperationMessage = "Name saved locally.";
                return;
            }

            if (!TryValidateDeviceName(rawName, out var name, out var error))
            {
                OperationMessage = error;
                return;
            }

            if (!ConnectionStillCurrent())
                return;
            OperationMessage = "";
            var (_, reply) = await ExchangeAsync($"AT+NAME{name}",
                (cmd, data) => cmd == "NAME" && string.Equals(data, name, StringComparison.Ordinal),
                commandLifetime.Token,
                () => SupportsDeviceCommands);
            if (!ConnectionStillCurrent())
                return;
            // A null reply (no write, timeout or link change) and any different text both count as
            // unconfirmed, and the stored name stays unchanged.
            if (!string.Equals(reply, name, StringComparison.Ordinal))
            {
                OperationMessage = "The device did not confirm the new name.";
                return;
            }

            SetDeviceName(name);
            OperationMessage = "Device renamed.";
        }

        /// <summary>
        /// Example: "  Desk Lamp " trims to "Desk Lamp", 9 bytes, and passes. "Lamp?" fails on '?',
        /// and a 13-character ASCII name fails on length. Accepted names are ASCII, so bytes equal
        /// characters.
        /// </summary>
        private static bool TryValidateDeviceName(string raw, out string name, out string error)
        {
            name = raw?.Trim();
            error = null;
            if (string.IsNullOrEmpty(name))
            {
                error = "Enter a name.";
                return false;
            }
            // Length is checked before the characters, so a long name containing non-ASCII gets
            // the length message.
            if (Encoding.UTF8.GetByteCount(name) > 12)
            {
                error = "Names are limited to 12 bytes.";
                return false;
            }
            foreach (char c in name)
            {
                // Allows space through tilde except '?'. Control characters and anything non-ASCII
                // are rejected.
                if (c < ' ' || c > '~' || c == '?')
                {
                    error = "Use printable ASCII characters only, without '?'.";
                    return false;
                }
            }
            return true;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Saves the name in the settings for the captured address and mirrors it into the shared
        /// settings only when they belong to the same device. The bound property changes last.
        /// </summary>
        private void SetDeviceName(string name)
        {
            var settings = settingsManager.LoadSettingsReadOnly(connectionAddress);
            settings.DeviceName = name;
            settingsManager.SaveSettings(settings);
            if (vars.settings != null
                && ActiveDeviceAddress.IsSameDevice(connectionAddress, vars.settings.DeviceAddress))
                vars.settings.DeviceName = name;

            DeviceName = name;
        }

        /// <summary>
        /// Each action and the reply handler call this. It is false once the page is closed or
        /// unloaded, the app engine was replaced, the engine's device differs, or
        /// DeviceConnectionPolicy rejects the captured generation against the engine's current
        /// generation and connected state.
        /// </summary>
        private bool ConnectionStillCurrent()
        {
            if (isClosed || !commandsLoaded || connectionBle == null) return false;
            if (!ReferenceEquals(connectionBle, App.BluetoothEngine)) return false;
            if (!ActiveDeviceAddress.IsSameDevice(connectionAddress, connectionBle.currentDeviceAddress))
                return false;
            return DeviceConnectionPolicy.MayTransmit(connectionGeneration,
                connectionBle.ConnectionGeneration, connectionBle.IsConnected);
        }

        #endregion

        #region Property Change Handling

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName would fill in the calling member's name, but every call here passes
        /// nameof explicitly.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

        #endregion
    }
}
