/*
 * Runs a fresh BLE scan and lists each discovered device once as a selectable card, then reports
 * the chosen scan result, or null, through Finished. On load it takes the app's scan manager and
 * engine, holds auto-connect, subscribes to scan results and to the engine's start and finish
 * events, and starts a scan. Background callbacks are posted to the dispatcher before they touch
 * the list. Results are kept only if their generation matches the one read at StartScan, and only
 * if their address is new. Finish is the one exit: it runs once, unsubscribes, stops the scan,
 * queues the hold release and raises Finished.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZenbeTro.Common;
using ZenbeTro.Helpers;

namespace ZenbeTro.Dialogs;

/// <summary>
/// The manual device selection cover. Choices come from a fresh scan:
/// pick a device and press Connect.
/// </summary>
public partial class ManualDeviceSelectionDialog : UserControl
{
    private readonly ObservableCollection<ManualDeviceItem> _devices = new();
    /// <summary>
    /// Addresses of the cards currently in _devices. AddDiscovered and RescanButton_Click keep it
    /// in step with _devices, so clearing one without the other would either block devices or let
    /// them appear twice.
    /// </summary>
    private readonly HashSet<ulong> _listedAddresses = new();
    /// <summary>
    /// Read once when the dialog is constructed, and copied onto every card it creates.
    /// </summary>
    private readonly bool _pulseEnabled = ShellThemeHelper.AnimationsEnabled;
    /// <summary>
    /// Widths below this switch to the narrow card geometry and to stacked action buttons.
    /// </summary>
    private const double NarrowWidthThreshold = 400.0;
    /// <summary>
    /// Horizontal inset of the list, subtracted once for each side before the width is divided into
    /// card columns.
    /// </summary>
    private const double ListInset = 20.0;

    private ManualDeviceItem? _selected;
    private CardLayout _cardLayout = CardLayout.Wide;
    private IScanManager _scanManager;
    private BLEScanEngine _subscribedEngine;
    /// <summary>
    /// Stays -1 until a scan starts. AddDiscovered drops any result whose ScanGeneration differs
    /// from this value.
    /// </summary>
    private long _scanGeneration = -1;
    private bool _scanning;
    /// <summary>
    /// Set to false when the scanner was missing at load. This hides the empty state, shows the
    /// unavailable text and disables Rescan.
    /// </summary>
    private bool _scannerAvailable = true;
    /// <summary>
    /// True only between taking the auto-connect hold in OnCoverLoaded and releasing it in Finish,
    /// so the hold is released at most once and only if it was taken.
    /// </summary>
    private bool _holdAcquired;
    /// <summary>
    /// Set by Finish. Handlers and dispatched callbacks check it, so late clicks or results do
    /// nothing after completion.
    /// </summary>
    private bool _closed;

    public ManualDeviceSelectionDialog()
    {
        InitializeComponent();
        DeviceList.ItemsSource = _devices;

        Loaded += OnCoverLoaded;
        // Unloading without a choice counts as a cancel. If Finish already ran, the _closed guard
        // turns this call into a no-op.
        Unloaded += (_, _) => Finish(null);
        PreviewKeyDown += OnPreviewKeyDown;
        SizeChanged += (_, e) => ApplyResponsiveLayout(e.NewSize.Width, e.NewSize.Height);
        // Sets a wide button arrangement before the first SizeChanged arrives.
        ApplyActionLayout(narrow: false);
        // Runs with _scanning false and _scannerAvailable true, so the empty state shows until the
        // load handler runs.
        RefreshState();
    }

    /// <summary>
    /// Completion callback. The argument is the chosen scan result, or null for
    /// cancel/close.
    /// </summary>
    public event Action<MyScanResult>? Finished;

    private void OnCoverLoaded(object sender, RoutedEventArgs e)
    {
        // The handler is unhooked so a second Loaded cannot subscribe again or take the hold
        // twice.
        Loaded -= OnCoverLoaded;
        Focus();

        _scanManager = App.ScanManager;
        BLEScanEngine engine = App.BLEScanEngine;
        // Both objects are required. The manager supplies results and starts and stops scans; the
        // engine supplies the scanning state and the start and finish events.
        if (_scanManager == null || engine == null)
        {
            _scannerAvailable = false;
            LoggingHelper.Log("ManualDeviceSelectionDialog: scanner is not running", nameof(ManualDeviceSelectionDialog));
            RefreshState();
            return;
        }

        App.HoldAutoConnectForManualSelection();
        _holdAcquired = true;
        // The instance is remembered so Finish unsubscribes from this same object, even if
        // App.BLEScanEngine later refers to another one.
        _subscribedEngine = engine;

        _scanManager.ScanResultReceived += OnScanResultReceived;
        engine.OnScanStarted += OnEngineScanStarted;
        engine.OnScanFinished += OnEngineScanFinished;

        StartScan();
    }

    private void StartScan()
    {
        if (_closed || _scanManager == null) return;

        try
        {
            // A failed start is logged and not rethrown. The generation and scanning state below
            // are still read, so the UI shows whatever the engine reports.
            _scanManager.StartDeviceScan();
        }
        catch (Exception ex)
        {
            LoggingHelper.Log($"ManualDeviceSelectionDialog: scan start failed: {ex.Message}", nameof(ManualDeviceSelectionDialog));
        }

        // Read after StartDeviceScan returns. If this stores 7, a late result tagged 6 is dropped
        // in AddDiscovered. With no engine, -1 is stored.
        _scanGeneration = App.BLEScanEngine?.ScanGeneration ?? -1;
        SyncScanning();
    }

    private void SyncScanning()
    {
        // Scanning state comes from the engine rather than being tracked here. A missing engine
        // counts as not scanning.
        _scanning = App.BLEScanEngine?.IsScanning ?? false;
        RefreshState();
    }

    private void OnScanResultReceived(MyScanResult result)
    {
        if (result == null) return;
        // Results can arrive off the UI thread, so the ObservableCollection and the controls are
        // only changed inside the dispatched action.
        Dispatcher.BeginInvoke(new Action(() => AddDiscovered(result)));
    }

    private void OnEngineScanStarted(string statusText)
        => Dispatcher.BeginInvoke(new Action(() => { if (!_closed) SyncScanning(); }));

    /// <summary>
    /// The result list passed with the event is ignored. Cards come only from ScanResultReceived.
    /// </summary>
    private void OnEngineScanFinished(List<MyScanResult> scanResults)
        => Dispatcher.BeginInvoke(new Action(() => { if (!_closed) SyncScanning(); }));

    /// <summary>
    /// Device names can repeat, so identity is the BLE address.
    /// </summary>
    private void AddDiscovered(MyScanResult result)
    {
        if (_closed) return;

        // Stale callbacks from an abandoned wave must not resurface over the list
        // the user chose from.
        if (result.ScanGeneration != _scanGeneration) return;

        // HashSet.Add returns false for an address that is already listed, so repeated
        // advertisements are ignored. Two devices with the same name but different addresses both
        // appear.
        if (!_listedAddresses.Add(result.deviceAddress)) return;

        // New cards take the current layout so they match the cards that ApplyResponsiveLayout
        // already updated.
        _devices.Add(new ManualDeviceItem(result) { PulseEnabled = _pulseEnabled, Layout = _cardLayout });
        RefreshState();
    }

    private void Finish(MyScanResult? chosen)
    {
        // Connect, Cancel, Escape and Unloaded can all reach this method. Only the first call does
        // any work.
        if (_closed) return;
        _closed = true;

        if (_subscribedEngine != null)
        {
            _subscribedEngine.OnScanStarted -= OnEngineScanStarted;
            _subscribedEngine.OnScanFinished -= OnEngineScanFinished;
            _subscribedEngine = null;
        }

        if (_scanManager != null)
            _scanManager.ScanResultReceived -= OnScanResultReceived;

        try
        {
            // A stop failure is logged and swallowed, so Finished is still raised.
            _scanManager?.StopDeviceScan();
        }
        catch (Exception ex)
        {
            LoggingHelper.Log($"ManualDeviceSelectionDialog: scan stop failed: {ex.Message}", nameof(ManualDeviceSelectionDialog));
        }

        _scanning = false;

        if (_holdAcquired)
        {
            _holdAcquired = false;
            // The release is queued rather than called directly, so it runs only after this method
            // returns. The Finished handlers below therefore run while auto-connect is still held.
            Dispatcher.BeginInvoke(new Action(App.ReleaseAutoConnectForManualSelection),
                                   DispatcherPriority.Background);
        }

        // The argument is null for Cancel, Escape and unload, and the card's scan result for
        // Connect.
        Finished?.Invoke(chosen);
    }

    private void DeviceCard_Click(object sender, RoutedEventArgs e)
    {
        if (_closed) return;
        // Cards are bound to a ManualDeviceItem through DataContext. A click from any other sender
        // is ignored.
        if ((sender as FrameworkElement)?.DataContext is not ManualDeviceItem item) return;
        SelectItem(item);
    }

    /// <summary>
    /// The previous card is deselected before the new one is marked. Passing null clears the
    /// selection, and RefreshState then disables Connect.
    /// </summary>
    private void SelectItem(ManualDeviceItem? item)
    {
        if (_selected != null)
            _selected.IsSelected = false;

        _selected = item;

        if (_selected != null)
            _selected.IsSelected = true;

        RefreshState();
    }

    private void RescanButton_Click(object sender, RoutedEventArgs e)
    {
        if (_closed) return;
        // The selection is cleared before the list is emptied, so no removed item stays selected
        // and Connect becomes disabled.
        SelectItem(null);
        _devices.Clear();
        _listedAddresses.Clear();
        // StartScan reads a new generation, so results still arriving from the previous scan are
        // filtered out.
        StartScan();
    }

    private void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (_closed || _selected == null) return;
        Finish(_selected.ScanResult);
    }

    private void KnownDevicesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_closed) return;

        try
        {
            // Opens a modal window owned by this dialog's host window. A failure is logged, and
            // the selection dialog stays open.
            KnownDevicesDialog dialog = new() { Owner = Window.GetWindow(this) };
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            LoggingHelper.Log($"ManualDeviceSelectionDialog: Known Devices failed: {ex.Message}", nameof(ManualDeviceSelectionDialog));
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
        => Finish(null);

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;

        // Marking the key as handled stops Escape from reaching any other key handlers.
        e.Handled = true;
        // Escape cancels the selection.
        Finish(null);
    }

    /// <summary>
    /// Columns follow the dialog width alone, capped at three.
    /// </summary>
    private void ApplyResponsiveLayout(double width, double height)
    {
        bool narrow = width < NarrowWidthThreshold;
        _cardLayout = narrow ? CardLayout.Narrow : CardLayout.Wide;

        // The result is clamped to between 1 and 3 columns. Wide footprint is 135: width 700 gives
        // (700-40)/135 = 4.9, so 4, capped to 3, and MaxWidth becomes 405. Narrow footprint is
        // 112: width 350 gives 310/112 = 2.8, so 2, and MaxWidth becomes 224.
        int columns = Math.Min(Math.Max(1, (int)((width - ListInset * 2) / _cardLayout.FootprintWidth)), 3);
        DeviceList.MaxWidth = columns * _cardLayout.FootprintWidth;
        // Existing cards switch geometry as well. The Layout setter notifies only when the
        // instance actually changes.
        foreach (ManualDeviceItem item in _devices)
            item.Layout = _cardLayout;

        ApplyActionLayout(narrow);
        // Height 500 gives 350, and height 250 gives 200, because of the floor.
        DeviceScroll.MaxHeight = Math.Max(200.0, height * 0.7);
    }

    /// <summary>
    /// Wide: Connect and Rescan side by side above full-width Known Devices and
    /// Cancel. Narrow: all four stacked at full width.
    /// </summary>
    private void ApplyActionLayout(bool narrow)
    {
        // Rows are rebuilt on every call because the narrow arrangement needs four and the wide
        // one needs three.
        ActionGrid.RowDefinitions.Clear();
        int rows = narrow ? 4 : 3;
        for (int row = 0; row < rows; row++)
            ActionGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Thickness noGap = new(0);
        Thickness gap = new(0, 12, 0, 0);

        // Arguments are row, column, span and margin. In the wide layout Connect and Rescan share
        // row 0, and their inner margins of 6 add up to a gap of 12. In the narrow layout each
        // button spans both columns on its own row.
        Place(ConnectButton, 0, 0, narrow ? 2 : 1, narrow ? noGap : new Thickness(0, 0, 6, 0));
        Place(RescanButton, narrow ? 1 : 0, narrow ? 0 : 1, narrow ? 2 : 1, narrow ? gap : new Thickness(6, 0, 0, 0));
        Place(KnownDevicesButton, narrow ? 2 : 1, 0, 2, gap);
        Place(CancelButton, narrow ? 3 : 2, 0, 2, gap);
    }

    private static void Place(FrameworkElement element, int row, int column, int columnSpan, Thickness margin)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        Grid.SetColumnSpan(element, columnSpan);
        element.Margin = margin;
    }

    private void RefreshState()
    {
        bool hasDevices = _devices.Count > 0;

        ScanPill.Visibility = _scanning ? Visibility.Visible : Visibility.Collapsed;
        DevicesSection.Visibility = hasDevices ? Visibility.Visible : Visibility.Collapsed;
        DevicesHeader.Text = $"Discovered Devices ({_devices.Count})";
        // The empty-state message shows only when no scan is running, nothing has been found and
        // the scanner exists. While a scan runs, the scan pill shows instead.
        EmptyState.Visibility = !_scanning && !hasDevices && _scannerAvailable
            ? Visibility.Visible
            : Visibility.Collapsed;
        UnavailableText.Visibility = _scannerAvailable ? Visibility.Collapsed : Visibility.Visible;

        ConnectButton.IsEnabled = _selected != null && !_closed;
        RescanButton.IsEnabled = _scannerAvailable && !_closed;
        UpdateSpinner();
    }

    private void UpdateSpinner()
    {
        // The spinner turns only while scanning with animations allowed. Otherwise the animation
        // is removed with null and the angle is reset to 0, so the spinner does not stop mid-turn.
        if (_scanning && _pulseEnabled)
        {
            SpinnerRotate.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.2)) { RepeatBehavior = RepeatBehavior.Forever });
        }
        else
        {
            SpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, null);
            SpinnerRotate.Angle = 0;
        }
    }

    /// <summary>
    /// One card geometry: wide or narrow.
    /// </summary>
    public sealed class CardLayout
    {
        /// <summary>
        /// Arguments are width, height, spacing, icon frame, icon size, vertical padding, name font
        /// and detail font.
        /// </summary>
        public static readonly CardLayout Wide = new(120, 130, 15, 50, 32, 20, 14, 11);
        public static readonly CardLayout Narrow = new(100, 110, 12, 40, 24, 16, 12, 10);

        private CardLayout(double width, double height, double spacing, double iconFrame, double iconSize,
            double verticalPadding, double nameFont, double detailFont)
        {
            Width = width;
            Height = height;
            Spacing = spacing;
            IconFrameHeight = iconFrame;
            IconSize = iconSize;
            ContentWidth = width - 4;
            ContentMargin = new Thickness(0, verticalPadding, 0, verticalPadding);
            NameFontSize = nameFont;
            DetailFontSize = detailFont;
            // Half the spacing goes on every side, so two adjacent cards are separated by the full
            // spacing.
            CardMargin = new Thickness(spacing / 2);
        }

        public double Width { get; }
        public double Height { get; }
        public double Spacing { get; }
        /// <summary>
        /// This is the horizontal room one card takes in the column calculation: card width plus
        /// spacing.
        /// </summary>
        public double FootprintWidth => Width + Spacing;

        public double ContentWidth { get; }
        public double IconFrameHeight { get; }
        public double IconSize { get; }
        public Thickness ContentMargin { get; }
        public Thickness CardMargin { get; }
        public double NameFontSize { get; }
        public double DetailFontSize { get; }
    }

    /// <summary>One row of the manual selection list: scan identity plus display values.</summary>
    public sealed class ManualDeviceItem : INotifyPropertyChanged
    {
        private const string LaptopIconPath = "/Images/ffe6_LP.png";
        private const string DefaultIconPath = "/Images/sysanix_pd_device.png";
        private static readonly Color GreenColor = Color.FromRgb(0x34, 0xC7, 0x59);

        private bool _isSelected;
        private CardLayout _layout = CardLayout.Wide;

        public ManualDeviceItem(MyScanResult scanResult)
        {
            ScanResult = scanResult;
            // A blank name is only replaced for display. The card's identity stays the address in
            // ScanResult.
            Name = string.IsNullOrWhiteSpace(scanResult.deviceName) ? "Unknown Device" : scanResult.deviceName;
            RssiText = $"{scanResult.RSSI} dBm";
            Icon = LoadIcon(Name);
            // Sets the unselected visuals so bindings have values before any selection happens.
            ApplySelectionVisuals();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public MyScanResult ScanResult { get; }
        public string Name { get; }
        public string RssiText { get; }
        public ImageSource? Icon { get; }

        /// <summary>False when animations are disabled.</summary>
        public bool PulseEnabled { get; set; }

        public CardLayout Layout
        {
            get => _layout;
            set
            {
                // There are only the two shared layout instances, so a reference comparison is
                // enough.
                if (ReferenceEquals(_layout, value))
                    return;

                _layout = value;
                Notify();
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                ApplySelectionVisuals();
                Notify();
            }
        }

        public Brush? SelectionStroke { get; private set; }
        public Thickness SelectionThickness { get; private set; }
        public Visibility GlowVisibility { get; private set; }
        public Effect? ShadowEffect { get; private set; }

        private void ApplySelectionVisuals()
        {
            if (_isSelected)
            {
                // The selection stroke is the same green at 0x99 alpha.
                SolidColorBrush accent = new(Color.FromArgb(0x99, GreenColor.R, GreenColor.G, GreenColor.B));
                accent.Freeze();
                SelectionStroke = accent;
                SelectionThickness = new Thickness(2);
                GlowVisibility = Visibility.Visible;
                ShadowEffect = new DropShadowEffect
                {
                    Color = GreenColor,
                    Opacity = 0.20,
                    BlurRadius = 8,
                    ShadowDepth = 3,
                    Direction = 270
                };
            }
            else
            {
                SelectionStroke = Brushes.Transparent;
                SelectionThickness = new Thickness(0);
                GlowVisibility = Visibility.Hidden;
                ShadowEffect = new DropShadowEffect
                {
                    Color = Colors.Black,
                    Opacity = 0.08,
                    BlurRadius = 4,
                    ShadowDepth = 3,
                    Direction = 270
                };
            }

            // A new effect is created on every call and frozen before it is exposed to bindings.
            ShadowEffect.Freeze();

            // These properties have private setters that do not notify, so their change
            // notifications are raised here.
            Notify(nameof(SelectionStroke));
            Notify(nameof(SelectionThickness));
            Notify(nameof(GlowVisibility));
            Notify(nameof(ShadowEffect));
        }

        private static ImageSource? LoadIcon(string name)
        {
            // Any name containing "Laptop", in any case, gets the laptop icon. Every other name
            // gets the default icon.
            string iconPath = name.IndexOf("Laptop", StringComparison.OrdinalIgnoreCase) >= 0
                ? LaptopIconPath
                : DefaultIconPath;

            try
            {
                // If building or freezing the image throws, the failure is logged and the card
                // shows no icon.
                BitmapImage icon = new(new Uri(iconPath, UriKind.Relative));
                icon.Freeze();
                return icon;
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"ManualDeviceSelectionDialog: icon {iconPath} failed: {ex.Message}", nameof(ManualDeviceSelectionDialog));
                return null;
            }
        }

        /// <summary>
        /// CallerMemberName fills in the name of the calling property, so the Layout and IsSelected
        /// setters notify under their own names.
        /// </summary>
        private void Notify([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
