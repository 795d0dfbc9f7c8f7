/*
 * A WPF page that lets the user choose a power delivery mode (Basic, Full PD, Half PD) for the
 * connected Sysanix device. It also shows live volts, amps and watts, the selected charging
 * profile chart and, on request, OS battery details. The page binds once to the active device
 * address and Bluetooth link generation, and every reading, query and write is checked against
 * that pair. When the pair no longer matches, the page closes itself and raises CloseRequested
 * instead of acting on a different device. Loaded and Unloaded drive Attach and Detach, which
 * manage the event subscriptions and a 3-second refresh timer. ApplyLayout moves the chart and
 * footer between portrait and landscape hosts.
 */
namespace ZenbeTro.Dialogs;
using ZenbeTro.CustomControls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZenbeTro.Engines;
using ZenbeTro.Helpers;
using ZenbeTro.Services.Layout;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using System.ComponentModel.DataAnnotations;
using Path = System.IO.Path;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using TextBox = System.Windows.Controls.TextBox;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Microsoft.Win32;
using ZenbeTro.Extensions;
using System.Windows.Threading;
using ZenbeTro.Engines.Battery;

public partial class PowerModeDialog : Page, INotifyPropertyChanged
{
    private readonly ControlEngine controlEngine;
    /// <summary>
    /// Never null after construction: a missing argument is replaced by a fresh BatteryInfo, so
    /// UpdateBatteryInformation can call Refresh unconditionally.
    /// </summary>
    private readonly BatteryInfo batteryInfo;
    private readonly BatteryEngine batteryEngine;
    /// <summary>
    /// The mode painted with the selected style. It stays FullPD until
    /// UpdateAvailableModesAndSelection derives it from the settings, and SetPowerMode changes it
    /// optimistically before the write completes.
    /// </summary>
    private PowerMode selectedMode = PowerMode.FullPD;
    /// <summary>
    /// Cached result of ControlEngine.CanSelectPDMode. RefreshPdSupplyStatus and
    /// OnPdSupplyStatusChanged update it, and a change re-runs tile availability and selection.
    /// </summary>
    private bool canSelectPdMode = false;
    /// <summary>
    /// Starts at MinValue so the first ISPD query always clears the one-minute cooldown below.
    /// </summary>
    private DateTime lastIsPdQuery = DateTime.MinValue;
    private readonly TimeSpan ispdQueryCooldown = TimeSpan.FromMinutes(1);
    private readonly DispatcherTimer batteryInfoTimer;
    /// <summary>
    /// Keeps Attach and Detach from subscribing or unsubscribing twice when Loaded and Unloaded
    /// repeat.
    /// </summary>
    private bool isAttached;
    /// <summary>
    /// Orientation of the last re-parenting pass. It starts false, so a first portrait pass only
    /// resizes and leaves the hosts as they already are.
    /// </summary>
    private bool isLandscapeLayout;
    /// <summary>
    /// Zero means unbound. Once set, it changes only back to zero in Close; the page never rebinds
    /// to another address.
    /// </summary>
    private ulong boundDeviceAddress;
    /// <summary>
    /// Captured together with the address. A later generation value counts as a different link even
    /// when the address is the same.
    /// </summary>
    private long boundLinkGeneration;
    /// <summary>
    /// Limits the binding-triggered ISPD query to one per page instance.
    /// </summary>
    private bool hasQueriedOnFirstBind;
    /// <summary>
    /// The exact engine instance subscribed in Attach. Detach unsubscribes from it even if
    /// App.BluetoothEngine has been replaced, and the connection handler ignores events from any
    /// other sender.
    /// </summary>
    private BluetoothEngine? subscribedBle;
    /// <summary>
    /// Terminal flag: once set, Attach refuses to resubscribe and the binding checks all report
    /// unbound.
    /// </summary>
    private bool isClosed;
    /// <summary>
    /// Used for the landscape gap column and the scroll padding; the literal 48 in ApplyLayout is
    /// this margin on both sides.
    /// </summary>
    private const double CardEdgeMargin = 24;
    private const double PortraitCardWidth = 400;
    private const double LandscapeCardWidth = 680;

    /// <summary>
    /// Raised after Close, both by HandOff and before navigating to settings, so the host can
    /// remove the page; Close on its own does not raise it.
    /// </summary>
    public event Action? CloseRequested;

    /// <summary>
    /// InitializeComponent must run first so the named elements exist. The first refresh happens
    /// here, before Loaded, and can already bind if the active device qualifies; the timer is
    /// created here but only started by Attach.
    /// </summary>
    public PowerModeDialog(ControlEngine controlEngine, BatteryInfo? batteryInfo = null, BatteryEngine? batteryEngine = null)
    {
        InitializeComponent();
        this.controlEngine = controlEngine;
        this.batteryInfo = batteryInfo ?? new BatteryInfo();
        this.batteryEngine = batteryEngine;
        DataContext = this;

        // Initialize selection based on current PD supply status
        canSelectPdMode = controlEngine?.CanSelectPDMode() ?? false;
        LoggingHelper.Log($"PowerModeDialog initialized - PD selectable: {canSelectPdMode}");

        // The binding attempt must come before UpdatePowerValues, because readings are shown only
        // while IsBoundToActiveDevice is true; otherwise the fields show an ellipsis.
        RefreshChargingProfile();
        UpdatePowerValues();
        UpdateAvailableModesAndSelection();

        // Start periodic status + battery info refreshes.
        batteryInfoTimer = new DispatcherTimer();
        batteryInfoTimer.Interval = TimeSpan.FromSeconds(3);
        // PD availability is refreshed first so the tiles are current. Battery details are re-read
        // only while expanded. RefreshChargingProfile may hand off and close the page, after which
        // UpdatePowerValues finds no binding and shows placeholders.
        batteryInfoTimer.Tick += (s, e) =>
        {
            RefreshPdSupplyStatus();

            if (BatteryDetailsToggle.IsChecked == true)
            {
                UpdateBatteryInformation();
            }

            RefreshChargingProfile();
            UpdatePowerValues();
        };

        // ApplyLayout runs here because ActualWidth and ActualHeight are zero before the page is
        // laid out.
        Loaded += (s, e) =>
        {
            Attach();
            ApplyLayout();
            RefreshChargingProfile();
            UpdatePowerValues();
            Focus();
        };

        // Only detaches. Binding state survives, so a later Loaded re-attaches to the same device
        // unless Close has run.
        Unloaded += (s, e) => Detach();
        SizeChanged += (s, e) => ApplyLayout();
        // Only width changes trigger a relayout. Height changes, which the relayout itself causes
        // by adding or removing rows, are ignored.
        ModeButtonGrid.SizeChanged += (s, e) =>
        {
            if (e.WidthChanged)
            {
                UpdateModeTileLayout();
            }
        };
        DismissFooter.SizeChanged += (s, e) =>
        {
            if (e.WidthChanged)
            {
                UpdateFooterLayout();
            }
        };
    }

    /// <summary>
    /// Idempotent. isClosed is set before anything else so Attach, the binding checks and queued
    /// dispatcher callbacks all see the page as closed. Clearing boundDeviceAddress makes
    /// UpdateControlAvailability disable the tiles and dim them to half opacity.
    /// </summary>
    public void Close()
    {
        if (isClosed)
        {
            return;
        }

        isClosed = true;
        Detach();
        boundDeviceAddress = 0;
        ChargingProfileChart?.SetSamples(null);
        UpdateControlAvailability();
    }

    /// <summary>
    /// Subscribes to settings and Bluetooth events and starts the timer. With no Bluetooth engine,
    /// only the settings event and the timer run.
    /// </summary>
    private void Attach()
    {
        if (isAttached || isClosed)
        {
            return;
        }

        isAttached = true;
        VariablesSingleton.Instance.SettingsUpdated += PowerSettingsUpdated;

        var bluetooth = App.BluetoothEngine;
        if (bluetooth != null)
        {
            bluetooth.OnSysanixConnectionChanged += BluetoothEngine_ConnectionChanged;
            bluetooth.StatMessageReceived += BluetoothEngine_StatReceived;
            subscribedBle = bluetooth;
        }

        batteryInfoTimer.Start();
    }

    /// <summary>
    /// Mirrors Attach and stops the timer, but leaves the binding fields untouched.
    /// </summary>
    private void Detach()
    {
        if (!isAttached)
        {
            return;
        }

        isAttached = false;
        VariablesSingleton.Instance.SettingsUpdated -= PowerSettingsUpdated;

        if (subscribedBle != null)
        {
            subscribedBle.OnSysanixConnectionChanged -= BluetoothEngine_ConnectionChanged;
            subscribedBle.StatMessageReceived -= BluetoothEngine_StatReceived;
            subscribedBle = null;
        }

        batteryInfoTimer.Stop();
    }

    private void BluetoothEngine_ConnectionChanged(object? sender, string? sysanixDescription, bool isConnected)
    {
        // The handler re-checks state inside the queued callback, because the page may be closed,
        // detached or resubscribed by the time it runs.
        Dispatcher.BeginInvoke(() =>
        {
            if (isClosed || !isAttached || sender != subscribedBle)
            {
                return;
            }

            // While bound, this detects a dropped or changed link and hands off; while unbound, it
            // may bind to a newly connected device.
            RefreshChargingProfile();
            UpdatePowerValues();
        });
    }

    /// <summary>
    /// Reacts only to the three settings that change which modes are available or restricted; a
    /// null property name is ignored too.
    /// </summary>
    private void PowerSettingsUpdated(string? property)
    {
        if (property != "PowerDeliveryMode" &&
            property != "BufferedDischargeWhilePaused" &&
            property != "HalfPowerModeOnly")
        {
            return;
        }

        Dispatcher.BeginInvoke(() =>
        {
            // Skips updates for settings that no longer belong to the bound device; the next timer
            // tick hands off in that case.
            if (IsBoundToActiveDevice())
            {
                UpdateAvailableModesAndSelection();
            }
        });
    }

    /// <summary>
    /// Has two paths. While bound, it verifies the binding and either shows the profile or hands
    /// off. While unbound, it tries to bind to the active device and clears the chart when it
    /// cannot.
    /// </summary>
    private void RefreshChargingProfile()
    {
        if (ChargingProfileChart == null || isClosed)
        {
            return;
        }

        if (boundDeviceAddress != 0)
        {
            if (!IsBoundToActiveDevice())
            {
                HandOff();
                return;
            }

            ShowSelectedChargingProfile(VariablesSingleton.Instance.settings);
            UpdateControlAvailability();
            return;
        }

        var activeAddress = App.GetCurrentDeviceAddressAsULong();
        var settings = VariablesSingleton.Instance?.settings;
        var bluetooth = App.BluetoothEngine;
        // Binding needs all of these: the page's engine is the app's current one, the link is up,
        // the active address is nonzero, and the loaded settings belong to that address. Otherwise
        // the settings shown could be for another device.
        var canBindActiveDevice =
            controlEngine != null &&
            controlEngine == App.ControlEngine &&
            bluetooth?.IsConnected == true &&
            activeAddress != 0 &&
            settings != null &&
            settings.DeviceAddress == activeAddress;
        if (canBindActiveDevice)
        {
            boundDeviceAddress = activeAddress;
            // The generation is captured at bind time; IsBoundToActiveDevice later requires it to
            // be unchanged.
            boundLinkGeneration = bluetooth!.ConnectionGeneration;
            ShowSelectedChargingProfile(settings!);
            if (!hasQueriedOnFirstBind)
            {
                hasQueriedOnFirstBind = true;
                SendISPDQueryIfNeeded("bound to active device");
            }
        }
        else
        {
            ChargingProfileChart.SetSamples(null);
        }

        UpdateControlAvailability();
    }

    /// <summary>
    /// A CurrentPowerProfile of 0 selects the device's recorded samples, and a positive value
    /// indexes DevicePowerProfiles. For example, 2 with three profiles shows index 2, while 2 with
    /// only two profiles, a negative value or a null entry clears the chart.
    /// </summary>
    private void ShowSelectedChargingProfile(DeviceSettingsStructure settings)
    {
        if (settings.CurrentPowerProfile == 0)
        {
            ChargingProfileChart.SetSamples(settings.ChargingProfile);
            return;
        }

        if (settings.CurrentPowerProfile > 0 &&
            settings.DevicePowerProfiles != null &&
            settings.CurrentPowerProfile < settings.DevicePowerProfiles.Count &&
            settings.DevicePowerProfiles[settings.CurrentPowerProfile] != null)
        {
            ChargingProfileChart.SetExternalProfile(settings.DevicePowerProfiles[settings.CurrentPowerProfile]!);
            return;
        }

        ChargingProfileChart.SetSamples(null);
    }

    /// <summary>
    /// True only when all five hold: not closed, bound, the same engine, the same connected link
    /// generation, and both the active address and the loaded settings matching the bound address.
    /// The cheap local checks run first.
    /// </summary>
    private bool IsBoundToActiveDevice()
    {
        if (isClosed || boundDeviceAddress == 0 || controlEngine == null)
        {
            return false;
        }

        if (controlEngine != App.ControlEngine)
        {
            return false;
        }

        var bluetooth = App.BluetoothEngine;
        if (bluetooth == null ||
            !bluetooth.IsConnected ||
            bluetooth.ConnectionGeneration != boundLinkGeneration)
        {
            return false;
        }

        return App.GetCurrentDeviceAddressAsULong() == boundDeviceAddress &&
            VariablesSingleton.Instance?.settings?.DeviceAddress == boundDeviceAddress;
    }

    /// <summary>
    /// Close runs before CloseRequested, so no mode write can be issued from this page while the
    /// host tears it down.
    /// </summary>
    private void HandOff()
    {
        LoggingHelper.Log("Power card: the bound device changed or the link dropped. Closing without a write.");
        Close();
        CloseRequested?.Invoke();
    }

    private void UpdateControlAvailability()
    {
        if (ModeButtonGrid == null)
        {
            return;
        }

        // A single check enables or disables the whole tile grid, so no tile can be clicked while
        // unbound.
        var controlsEnabled = IsBoundToActiveDevice();
        ModeButtonGrid.IsEnabled = controlsEnabled;
        ModeButtonGrid.Opacity = controlsEnabled ? 1 : 0.5;
    }

    /// <summary>
    /// Card width is the preferred width clamped to the page width minus 48, with a floor of 240.
    /// For example, a 1000×700 landscape page gives min(680, 952) = 680, and a 250-wide portrait
    /// page gives min(400, 202) = 202, raised to 240. MaxHeight uses the same floor.
    /// </summary>
    private void ApplyLayout()
    {
        if (ContentGrid == null || CardHost == null)
        {
            return;
        }

        var width = ActualWidth;
        var height = ActualHeight;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var landscape = width > height;
        var preferredCardWidth = landscape ? LandscapeCardWidth : PortraitCardWidth;
        CardHost.Width = Math.Max(240, Math.Min(preferredCardWidth, width - 48));
        CardHost.MaxHeight = Math.Max(240, height - 48);
        // When the orientation is unchanged, only the tiles and footer are reflowed; re-parenting
        // happens only on a flip.
        if (landscape == isLandscapeLayout)
        {
            UpdateModeTileLayout();
            UpdateFooterLayout();
            return;
        }

        isLandscapeLayout = landscape;
        // Every host is emptied before reassigning, because a WPF element can have only one
        // parent, and adding the chart or footer to a new host while another still holds it would
        // fail.
        PortraitChartHost.Child = null;
        LandscapeChartHost.Child = null;
        PortraitFooterHost.Child = null;
        LandscapeFooterHost.Child = null;

        if (landscape)
        {
            // Landscape uses three columns: a star content column, a fixed gap of CardEdgeMargin,
            // and a star column that receives the chart.
            ContentGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            ContentGrid.ColumnDefinitions[1].Width = new GridLength(CardEdgeMargin);
            ContentGrid.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
            LandscapeChartHost.Child = ChargingProfileChart;
            LandscapeChartHost.Visibility = Visibility.Visible;
            PortraitChartHost.Visibility = Visibility.Collapsed;
            LandscapeFooterHost.Child = DismissFooter;
            LandscapeFooterHost.Visibility = Visibility.Visible;
            PortraitFooterHost.Visibility = Visibility.Collapsed;
            ContentScroll.Padding = new Thickness(
                CardEdgeMargin, CardEdgeMargin,
                CardEdgeMargin, CardEdgeMargin);
        }
        else
        {
            // Portrait collapses the gap and chart columns to zero width and drops the bottom
            // padding, since the footer host sits at the bottom.
            ContentGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            ContentGrid.ColumnDefinitions[1].Width = new GridLength(0);
            ContentGrid.ColumnDefinitions[2].Width = new GridLength(0);
            PortraitChartHost.Child = ChargingProfileChart;
            PortraitChartHost.Visibility = Visibility.Visible;
            LandscapeChartHost.Visibility = Visibility.Collapsed;
            PortraitFooterHost.Child = DismissFooter;
            PortraitFooterHost.Visibility = Visibility.Visible;
            LandscapeFooterHost.Visibility = Visibility.Collapsed;
            ContentScroll.Padding = new Thickness(
                CardEdgeMargin, CardEdgeMargin,
                CardEdgeMargin, 0);
        }

        UpdateModeTileLayout();
        UpdateFooterLayout();
    }

    /// <summary>
    /// Refreshes immediately instead of waiting up to 3 seconds for the timer. BringIntoView is
    /// queued at Loaded priority so it runs after the pending layout pass has sized the expanded
    /// panel.
    /// </summary>
    private void BatteryDetailsToggle_Checked(object sender, RoutedEventArgs e)
    {
        UpdateBatteryInformation();
        Dispatcher.BeginInvoke(() =>
        {
            BatteryDetailsPanel?.BringIntoView();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The sample values themselves are not used; a matching sample only triggers UpdatePowerValues
    /// to re-read the engine's fresh reading.
    /// </summary>
    private void BluetoothEngine_StatReceived(
        (double Amps, double Volts) sample,
        ZenbeTro.Engines.ChargingProfileRecorder.BleSession session)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Samples from any other address or link generation than the bound one are dropped.
            if (!isAttached ||
                session.Address != boundDeviceAddress ||
                session.Generation != boundLinkGeneration)
            {
                return;
            }

            UpdatePowerValues();
        });
    }

    /// <summary>
    /// A reading is shown only while bound and only if it carries the bound address and generation;
    /// otherwise each field shows an ellipsis. Volts are formatted with one decimal and amps and
    /// watts with two, for example "12.0 V", "1.25 A", "15.00 W".
    /// </summary>
    private void UpdatePowerValues()
    {
        var bluetooth = App.BluetoothEngine;
        var canShowReading = IsBoundToActiveDevice();
        var reading = canShowReading ? bluetooth?.GetFreshPowerReading() : null;
        var hasReading =
            reading is not null &&
            reading.Address == boundDeviceAddress &&
            reading.Generation == boundLinkGeneration;
        VoltageText.Text = hasReading ? $"{reading!.Volts:F1} V" : "…";
        CurrentText.Text = hasReading ? $"{reading!.Amps:F2} A" : "…";
        PowerText.Text = hasReading ? $"{reading!.Watts:F2} W" : "…";

        // The preferred mode is HalfPD whenever per-device half power is on, regardless of the
        // saved mode.
        var preferredMode = Engines.Passthrough.PerDeviceHalfPower.IsEnabled(VariablesSingleton.Instance.settings)
            ? PowerMode.HalfPD : GetSavedPowerMode();
        if (canShowReading)
        {
            var currentMode = controlEngine?.GetCurrentPowerMode();
            // A mismatch between the engine's current mode and the preferred mode takes priority
            // over the reading text, although the numeric fields above are still updated.
            if (currentMode.HasValue && currentMode.Value != preferredMode)
            {
                DescriptionText.Text =
                    $"Using {currentMode.Value.GetLabel()}. " +
                    $"Preferred mode: {preferredMode.GetLabel()}.";
                return;
            }
        }

        // The first match in this chain wins. No reading gives "waiting"; 0.4 W counts as little
        // or no draw because it is at most 0.5; 3.2 W with the battery engine charging gives the
        // charging text; anything else gives the supplying text.
        DescriptionText.Text = !hasReading
            ? "Waiting for a power reading from Sysanix."
            : reading!.Watts <= 0.5
            ? "Sysanix reports little or no power draw."
            : batteryEngine?.IsCharging == true
            ? "Your device is drawing power from the charger. " +
              "The values shown are instantaneous and will vary during charging."
            : "Sysanix is supplying power. Battery charging is inactive.";
    }

    /// <summary>
    /// A stored value that PowerMode does not define falls back to FullPD. A missing settings
    /// object reads as 0, which is used only if PowerMode defines it.
    /// </summary>
    private PowerMode GetSavedPowerMode()
    {
        var savedMode = VariablesSingleton.Instance?.settings?.PowerDeliveryMode ?? 0;
        return Enum.IsDefined(typeof(PowerMode), savedMode)
            ? (PowerMode)savedMode
            : PowerMode.FullPD;
    }

    private void UpdateAvailableModesAndSelection()
    {
        // Tile visibility is applied before the settings check, so the tiles reflect PD
        // availability even when no settings are loaded.
        var availableModes = PowerModeExtensions.GetAvailableModes(canSelectPdMode);
        ApplyModeTileAvailability(availableModes);

        VariablesSingleton vars = VariablesSingleton.Instance;
        if (vars?.settings == null)
        {
            return;
        }

        // Every mode restricted by the chosen Behavior becomes a non-selectable
        // choice; an invisible available mode must never become the selection.
        bool halfPowerOnly = Engines.Passthrough.PerDeviceHalfPower.IsEnabled(vars.settings);
        var selectableModes = availableModes
            .Where(m => !m.IsRestricted(vars.settings.BufferedDischargeWhilePaused, halfPowerOnly))
            .ToList();

        // Selection falls through in order: HalfPD under half-power-only, then the saved
        // preference, then FullPD, then the first selectable mode. For example, a saved mode that
        // is restricted, with FullPD selectable, gives FullPD. If nothing is selectable, the
        // previous selectedMode is kept.
        PowerMode savedPreference = GetSavedPowerMode();
        if (halfPowerOnly && selectableModes.Contains(PowerMode.HalfPD))
        {
            selectedMode = PowerMode.HalfPD;
        }
        else if (selectableModes.Contains(savedPreference))
        {
            selectedMode = savedPreference;
        }
        else if (selectableModes.Contains(PowerMode.FullPD))
        {
            selectedMode = PowerMode.FullPD;
        }
        else if (selectableModes.Any())
        {
            selectedMode = selectableModes.First();
        }

        UpdateButtonSelection();
    }

    /// <summary>
    /// Visibility changes the number of tiles, so the grid is rebuilt immediately instead of
    /// waiting for a size change.
    /// </summary>
    private void ApplyModeTileAvailability(List<PowerMode> availableModes)
    {
        if (ModeButtonGrid == null)
        {
            return;
        }

        SetModeTileVisibility(BasicModeButton, PowerMode.Basic, availableModes);
        SetModeTileVisibility(FullPDModeButton, PowerMode.FullPD, availableModes);
        SetModeTileVisibility(HalfPDModeButton, PowerMode.HalfPD, availableModes);

        // Re-place the surviving tiles now that the available set has changed.
        UpdateModeTileLayout();
    }

    // Re-places the surviving mode tiles by given-width: raising the width
    // increases the columns per row and shortens the grid, so a wider window
    // shows the tiles side by side in one row. Called whenever the available
    // set of tiles changes or the grid width changes.
    private void UpdateModeTileLayout()
    {
        if (ModeButtonGrid == null)
        {
            return;
        }

        var visibleTiles = ModeTileButtons()
            .Where(b => b.Visibility == Visibility.Visible)
            .ToList();
        if (visibleTiles.Count == 0)
        {
            return;
        }

        // Before the first layout the grid width is 0, so all visible tiles go in one row.
        int columns = visibleTiles.Count;
        double gridWidth = ModeButtonGrid.ActualWidth;
        if (gridWidth > 0)
        {
            // Widest tile's natural content width decides how many columns fit.
            double maxContentWidth = visibleTiles.Max(tile => MeasureTileContentWidth(tile));
            columns = PowerModeLayoutRules.TileColumns(
                visibleTiles.Count,
                gridWidth,
                PowerModeLayoutRules.TileRequiredWidth(maxContentWidth));
        }

        // The layout rules return one row and column slot per visible tile, in the order of
        // ModeTileButtons.
        var slots = PowerModeLayoutRules.PlaceTiles(visibleTiles.Count, columns);
        // Each tile spans two equal star-sized columns.
        int cells = columns * 2;
        // Ceiling division: 3 tiles in 2 columns give (3 + 1) / 2 = 2 rows.
        int rows = (visibleTiles.Count + columns - 1) / columns;
        // Column and row definitions are rebuilt from scratch on each pass, so stale rows from a
        // previous column count do not remain.
        ModeButtonGrid.ColumnDefinitions.Clear();
        for (int c = 0; c < cells; c++)
        {
            ModeButtonGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
        }
        ModeButtonGrid.RowDefinitions.Clear();
        for (int r = 0; r < rows; r++)
        {
            ModeButtonGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
        }

        for (int i = 0; i < visibleTiles.Count; i++)
        {
            var tile = visibleTiles[i];
            var slot = slots[i];
            Grid.SetRow(tile, slot.Row);
            Grid.SetColumn(tile, slot.Column);
            Grid.SetColumnSpan(tile, 2);
        }
    }

    /// <summary>
    /// Chooses between an inline footer, with the hint and toggle side by side, and a stacked one,
    /// with the toggle on a second row. Nothing happens until the footer has a positive width.
    /// </summary>
    private void UpdateFooterLayout()
    {
        if (DismissFooter == null ||
            DismissHintText == null ||
            BatteryDetailsToggle == null)
        {
            return;
        }

        double footerWidth = DismissFooter.ActualWidth;
        if (footerWidth <= 0)
        {
            return;
        }

        double hintWidth = MeasureTextWidth(
            DismissHintText.Text,
            DismissHintText.FontSize,
            DismissHintText.FontWeight);
        // Only TextBlock content is measured; any other toggle content counts as zero text width.
        string toggleText = (BatteryDetailsToggle.Content as TextBlock)?.Text ?? string.Empty;
        double toggleWidth = MeasureTextWidth(
            toggleText,
            BatteryDetailsToggle.FontSize,
            BatteryDetailsToggle.FontWeight);
        // ToggleOuterWidth adds the toggle's own border and padding, which a
        // measurement of its inner text alone would omit, so the inline-versus-
        // stacked choice is made against the width the toggle will really need.
        bool fitsInline = ZenbeTro.Services.Layout.PowerModeLayoutRules.FooterFitsInline(
            footerWidth,
            hintWidth,
            ZenbeTro.Services.Layout.PowerModeLayoutRules.ToggleOuterWidth(toggleWidth));

        // Rows are reset every pass; the stacked branch below adds the second row.
        DismissFooter.RowDefinitions.Clear();
        DismissFooter.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });

        if (fitsInline)
        {
            Grid.SetRow(DismissHintText, 0);
            Grid.SetColumn(DismissHintText, 0);
            Grid.SetColumnSpan(DismissHintText, 1);
            Grid.SetRow(BatteryDetailsToggle, 0);
            Grid.SetColumn(BatteryDetailsToggle, 1);
            Grid.SetColumnSpan(BatteryDetailsToggle, 1);
            // Inline: the toggle is right-aligned in column 1, with an 8-pixel gap from the hint.
            BatteryDetailsToggle.HorizontalAlignment = HorizontalAlignment.Right;
            BatteryDetailsToggle.Margin = new Thickness(8, 0, 0, 0);
            return;
        }

        DismissFooter.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });
        // Stacked: both elements span two columns and the toggle sits left-aligned below the hint,
        // 6 pixels lower.
        Grid.SetRow(DismissHintText, 0);
        Grid.SetColumn(DismissHintText, 0);
        Grid.SetColumnSpan(DismissHintText, 2);
        Grid.SetRow(BatteryDetailsToggle, 1);
        Grid.SetColumn(BatteryDetailsToggle, 0);
        Grid.SetColumnSpan(BatteryDetailsToggle, 2);
        BatteryDetailsToggle.HorizontalAlignment = HorizontalAlignment.Left;
        BatteryDetailsToggle.Margin = new Thickness(0, 6, 0, 0);
    }

    /// <summary>
    /// This order fixes the order in which tiles are placed into slots.
    /// </summary>
    private Button[] ModeTileButtons() => [BasicModeButton, FullPDModeButton, HalfPDModeButton];

    // Width of the widest text line in the tile, measured in bold.
    private double MeasureTileContentWidth(Button tile)
    {
        double width = 0;
        // Only TextBlocks that are direct children of a StackPanel are counted; any other content
        // yields 0. Each is measured bold whatever its own weight.
        if (tile.Content is StackPanel panel)
        {
            foreach (TextBlock textBlock in panel.Children.OfType<TextBlock>())
            {
                width = Math.Max(width, MeasureTextWidth(
                    textBlock.Text,
                    textBlock.FontSize,
                    FontWeights.Bold));
            }
        }
        return width;
    }

    /// <summary>
    /// An off-tree TextBlock with the page's font family, measured against an infinite size, gives
    /// the natural single-line width of the text. Null text measures as empty.
    /// </summary>
    private double MeasureTextWidth(string text, double fontSize, FontWeight weight)
    {
        var measured = new TextBlock
        {
            Text = text ?? string.Empty,
            FontSize = fontSize,
            FontWeight = weight,
            FontFamily = FontFamily
        };
        measured.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return measured.DesiredSize.Width;
    }

    private static void SetModeTileVisibility(Button button, PowerMode mode, List<PowerMode> availableModes)
    {
        if (button == null)
        {
            return;
        }

        // Collapsed rather than Hidden, so an unavailable tile takes no space and is skipped by
        // UpdateModeTileLayout's Visible filter.
        button.Visibility = availableModes.Contains(mode) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshPdSupplyStatus()
    {
        // Cheap re-read of engine state (no ISPD query).
        if (controlEngine == null)
        {
            return;
        }

        bool nowPdAvailable = controlEngine.CanSelectPDMode();
        // Recomputing the modes only on a change avoids repainting every tile on each 3-second
        // tick.
        if (nowPdAvailable == canSelectPdMode)
        {
            return;
        }

        canSelectPdMode = nowPdAvailable;
        LoggingHelper.Log($"PD selection refreshed from engine state: {nowPdAvailable}");
        UpdateAvailableModesAndSelection();
    }

    /// <summary>
    /// Availability is recomputed here from canSelectPdMode rather than taken from the caller, so
    /// every caller paints against the same current state.
    /// </summary>
    private void UpdateButtonSelection()
    {
        DeviceSettingsStructure settings = VariablesSingleton.Instance.settings;
        if (settings == null)
        {
            return;
        }

        var availableModes = PowerModeExtensions.GetAvailableModes(canSelectPdMode);
        bool halfPowerOnly = Engines.Passthrough.PerDeviceHalfPower.IsEnabled(settings);

        void PaintModeButton(Button button, PowerMode mode)
        {
            bool available = availableModes.Contains(mode);
            bool restricted = mode.IsRestricted(settings.BufferedDischargeWhilePaused, halfPowerOnly);

            // Four presentations: disabled, restricted, selected, and plain.
            // A restricted tile is never styled selected.
            string styleKey = !available
                ? "pmd_DisabledModeButtonStyle"
                : restricted
                    ? "pmd_RestrictedModeButtonStyle"
                    : mode == selectedMode
                        ? "pmd_SelectedModeButtonStyle"
                        : "pmd_ModeButtonStyle";
            button.Style = (Style)FindResource(styleKey);

            // The restriction reason is shown as the tile's tooltip.
            button.ToolTip = restricted
                ? PowerModeExtensions.GetRestrictionReason(mode, halfPowerOnly)
                : null;
        }

        PaintModeButton(BasicModeButton, PowerMode.Basic);
        PaintModeButton(FullPDModeButton, PowerMode.FullPD);
        PaintModeButton(HalfPDModeButton, PowerMode.HalfPD);
    }

    /// <summary>
    /// Being async void, it must catch everything itself, and the outer catch swallows even a
    /// logging failure. The query is skipped when unbound, or when the device type is known and
    /// reports no PD capability; an empty DeviceType still allows the query.
    /// </summary>
    private async void SendISPDQueryIfNeeded(string reason)
    {
        try
        {
            if (controlEngine != null)
            {
                try
                {
                    if (!IsBoundToActiveDevice())
                    {
                        LoggingHelper.Log($"Skipping ISPD query ({reason}): page is not bound to the active device");
                        return;
                    }

                    var settings = VariablesSingleton.Instance?.settings;
                    if (settings != null &&
                        !string.IsNullOrEmpty(settings.DeviceType) &&
                        !settings.HasPowerDeliveryCapability)
                    {
                        LoggingHelper.Log($"Skipping ISPD query ({reason}): device reports no PD capability");
                        return;
                    }

                    if (DateTime.Now - lastIsPdQuery >= ispdQueryCooldown)
                    {
                        LoggingHelper.Log($"Sending ISPD query: {reason}");
                        // The timestamp is set before awaiting, so a second call during a pending
                        // query is also held off. For example, a query at 0:00 blocks a call at
                        // 0:40, and a call at 1:00 passes.
                        lastIsPdQuery = DateTime.Now;
                        await controlEngine.QueryPdSupplyStatus();
                    }
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log($"Error sending ISPD query: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            try { LoggingHelper.Log($"SendISPDQueryIfNeeded failed: {ex.Message}"); } catch { }
        }
    }

    /// <summary>
    /// Each tile handler is async void and maps to one mode; its catch keeps a failure from
    /// escaping onto the dispatcher.
    /// </summary>
    private async void BasicModeButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await SetPowerMode(PowerMode.Basic);
        }
        catch (Exception ex)
        {
            try { LoggingHelper.Log($"BasicModeButton_Click failed: {ex.Message}"); } catch { }
        }
    }

    private async void FullPDModeButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await SetPowerMode(PowerMode.FullPD);
        }
        catch (Exception ex)
        {
            try { LoggingHelper.Log($"FullPDModeButton_Click failed: {ex.Message}"); } catch { }
        }
    }

    private async void HalfPDModeButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await SetPowerMode(PowerMode.HalfPD);
        }
        catch (Exception ex)
        {
            try { LoggingHelper.Log($"HalfPDModeButton_Click failed: {ex.Message}"); } catch { }
        }
    }

    /// <summary>
    /// The guards run in order: bound link, settings loaded, fresh PD availability, restriction,
    /// then the half-power lock. Only after all of them is the mode written.
    /// </summary>
    private async Task SetPowerMode(PowerMode mode)
    {
        if (!IsBoundToActiveDevice())
        {
            return;
        }

        VariablesSingleton vars = VariablesSingleton.Instance;
        if (vars?.settings == null)
        {
            return;
        }

        // Re-reads PD availability first, so a stale canSelectPdMode cannot admit a mode the
        // engine no longer offers.
        RefreshPdSupplyStatus();
        if (!PowerModeExtensions.GetAvailableModes(canSelectPdMode).Contains(mode))
        {
            return;
        }

        // Restricted choices are not silent no-ops: tapping one explains the
        // restriction; with half power enabled the alert also offers settings.
        if (mode.IsRestricted(vars.settings.BufferedDischargeWhilePaused, Engines.Passthrough.PerDeviceHalfPower.IsEnabled(vars.settings)))
        {
            await ShowModeRestrictionAsync(mode);
            return;
        }

        // Half-power behavior is stored as HalfPD with the per-device flag;
        // the plain Half Power control owns that state exclusively.
        if (Engines.Passthrough.PerDeviceHalfPower.IsEnabled(vars.settings))
        {
            return;
        }

        try
        {
            // The selection is painted optimistically before the write; a failed write re-derives
            // it from the saved settings.
            selectedMode = mode;
            UpdateButtonSelection();  // Update UI immediately

            // Set the mode through ControlEngine
            if (controlEngine != null)
            {
                // The target carries the bound address and generation, so the write is addressed
                // to the link this page was bound to, not to whatever is active now.
                var success = await controlEngine.SetPowerMode(mode, new PowerModeTarget(
                    boundDeviceAddress,
                    boundLinkGeneration));
                if (success)
                {
                    LoggingHelper.Log($"Power mode changed to {mode.GetLabel()}");
                }
                else
                {
                    LoggingHelper.Log($"Power mode {mode.GetLabel()} not applied now " +
                        $"(saved, refused, or unconfirmed on the bound link)");
                    UpdateAvailableModesAndSelection();
                }
            }
        }
        catch (Exception ex)
        {
            LoggingHelper.Log($"Error setting power mode: {ex.Message}");
            MessageBox.Show($"Failed to set power mode: {ex.Message}",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // Explains a restricted card choice; when half power is enabled it can
    // hand off to the settings page.
    private async Task ShowModeRestrictionAsync(PowerMode mode)
    {
        MainWindow? mainWindow = Window.GetWindow(this) as MainWindow;
        if (mainWindow == null)
        {
            return;
        }

        bool halfPowerBlocked = Engines.Passthrough.PerDeviceHalfPower.IsEnabled(
            VariablesSingleton.Instance.settings);
        bool goToSettings = DesktopWarningDialog
            .CreateAlert(
                mainWindow,
                halfPowerBlocked ? "Half Power Mode Only Enabled" : "Power Mode Restricted",
                mode.GetRestrictionReason(halfPowerBlocked),
                halfPowerBlocked ? "Open Settings" : null)
            .ShowDialog() == true;
        if (!goToSettings || !halfPowerBlocked)
        {
            return;
        }

        // Close the card before navigating to settings.
        Close();
        CloseRequested?.Invoke();
        await mainWindow.NavigateToPage("SettingsPage");
    }

    public void OnPdSupplyStatusChanged(bool isPdAvailable)
    {
        Dispatcher.SafeInvoke(() =>
        {
            // The engine's own answer is preferred, and the event argument is used only when there
            // is no engine. The log therefore records both values.
            canSelectPdMode = controlEngine?.CanSelectPDMode() ?? isPdAvailable;
            UpdateAvailableModesAndSelection();
            LoggingHelper.Log($"PD supply status changed to: {isPdAvailable}; PD selectable: {canSelectPdMode}");
        });
    }

    /// <summary>
    /// Reads the OS battery each time it is called. The UI fields show N/A when there is no system
    /// battery or the reported voltage is 0.
    /// </summary>
    private void UpdateBatteryInformation()
    {
        try
        {
            // Refresh battery information
            batteryInfo.Refresh();

            BatteryPowerSnapshot powerStatus = BatteryEngine.ReadSnapshot();

            // Update UI on the dispatcher thread
            Dispatcher.SafeInvoke(() =>
            {
                // Update charge level
                ChargeLevelText.Text = powerStatus.PercentText;

                // Update battery status
                BatteryStatusText.Text = powerStatus.StatusText;

                // Update power line status
                PowerLineText.Text = powerStatus.SourceText;

                // Update OS-reported voltage and current
                if (powerStatus.HasSystemBattery && batteryInfo.Voltage > 0)
                {
                    // Voltage arrives in millivolts; for example, 12000 becomes "12.00 V".
                    OSVoltageText.Text = $"{batteryInfo.Voltage / 1000.0:F2} V";

                    // Calculate current from discharge rate and voltage (P = V × I)
                    // DischargeRate is in mW, Voltage is in mV
                    // Convert to: I (mA) = P (mW) / V (mV) × 1000
                    int dischargeRateMw = Math.Abs(batteryInfo.DischargeRate);
                    if (dischargeRateMw > 0)
                    {
                        // For example, DischargeRate -15000 mW at 12000 mV gives 15 W / 12 V =
                        // 1.25 A, shown as "1250 mA (discharging)" and "15.00 W". A positive rate
                        // is labelled charging.
                        double currentMa = (dischargeRateMw / 1000.0) / (batteryInfo.Voltage / 1000.0) * 1000;
                        OSCurrentText.Text = batteryInfo.DischargeRate < 0
                            ? $"{currentMa:F0} mA (discharging)"
                            : $"{currentMa:F0} mA (charging)";
                        OSPowerText.Text = $"{dischargeRateMw / 1000.0:F2} W";
                    }
                    else
                    {
                        OSCurrentText.Text = "0 mA (idle)";
                        OSPowerText.Text = "0.00 W";
                    }
                }
                else
                {
                    OSVoltageText.Text = "N/A";
                    OSCurrentText.Text = "N/A";
                    OSPowerText.Text = "N/A";
                }

                // Update last update time
                LastUpdateText.Text = $"Last updated: {DateTime.Now:HH:mm:ss}";
            });
        }
        catch (Exception ex)
        {
            LoggingHelper.Log($"Error updating battery information: {ex.Message}");
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// When called without an argument, the caller's member name is used as the property name.
    /// </summary>
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

}
