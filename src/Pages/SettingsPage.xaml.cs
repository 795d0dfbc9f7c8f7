using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ZenbeTro.Dialogs;
using ZenbeTro.Engines;
using ZenbeTro.Helpers;
using ZenbeTro.Services.Firmware;
using ZenbeTro.Services.Layout;
using ZenbeTro.Settings.Structures;

namespace ZenbeTro.Pages
{
    /// <summary>
    /// Settings tab: the app settings of <see cref="SettingsBinding"/>, half power only for the
    /// connected Sysanix, its PIN, firmware update, power profiles, privacy, app updates, logs and,
    /// once unlocked for the Sysanix, the advanced (secret) settings.
    /// </summary>
    public partial class SettingsPage : Page
    {
        private readonly MainWindow _mainWindow;
        private readonly SettingsManager _settingsManager;
        private readonly BluetoothEngine? _ble;
        private readonly SettingsBinding _binding;
        private readonly VariablesSingleton vars = VariablesSingleton.Instance;
        // Set while the half-power value is put back from the device settings, so it is not sent again.
        private bool _syncingHalfPower;

        public SettingsPage(MainWindow mainWindow, SettingsManager settingsManager, BluetoothEngine? ble)
        {
            _mainWindow = mainWindow;
            _settingsManager = settingsManager;
            _ble = ble;

            // Scan time and power ramp-up live in the JSON settings; half power is the connected
            // Sysanix's own preference.
            var json = App.JsonSettingsManager?.Settings;
            _binding = new SettingsBinding(ZenbeTro.Settings.Settings.Default,
                json?.ScanTimeoutSeconds ?? Constants.DefaultScanTime,
                json?.EnablePowerRampUp ?? true,
                Engines.Passthrough.PerDeviceHalfPower.IsEnabled(vars.settings));
            _binding.PropertyChanged += Binding_PropertyChanged;
            DataContext = _binding;
            InitializeComponent();

            Loaded += SettingsPage_Loaded;
            Unloaded += SettingsPage_Unloaded;
        }

        private bool IsConnected =>
            _ble?.IsConnected == true && vars.settings != null && vars.settings.DeviceAddress == _ble.currentDeviceAddress;

        private void SettingsPage_Loaded(object sender, RoutedEventArgs e)
        {
            MainWindow.FirmwareBadgeChanged += OnFirmwareBadgeChanged;
            ShowFirmwareBadge(FirmwareUpdateChecker.Instance.PendingVersion());
            RefreshDeviceRows();
            LandscapeToggle.IsChecked = LandscapeWindowSync.Preference.IsEnabled;
            foreach (ComboBoxItem item in AppearanceBox.Items)
                if ((string)item.Tag == ShellThemeHelper.Appearance) AppearanceBox.SelectedItem = item;
        }

        private void AppearanceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (AppearanceBox.SelectedItem is ComboBoxItem { Tag: string mode })
                ShellThemeHelper.SetAppearance(mode);
        }

        private void LandscapeToggle_Click(object sender, RoutedEventArgs e) =>
            LandscapeWindowSync.SetEnabledByUser(LandscapeToggle.IsChecked == true);

        private void SettingsPage_Unloaded(object sender, RoutedEventArgs e)
        {
            MainWindow.FirmwareBadgeChanged -= OnFirmwareBadgeChanged;
        }

        // Raised on any thread.
        private void OnFirmwareBadgeChanged(int? version) =>
            Dispatcher.BeginInvoke(new Action(() => ShowFirmwareBadge(version)));

        private void ShowFirmwareBadge(int? version)
        {
            FirmwareBadgeText.Text = version is int pending ? OtaText.Badge(pending) : string.Empty;
        }

        private void RefreshDeviceRows()
        {
            bool connected = IsConnected;
            _syncingHalfPower = true;
            _binding.HalfPowerModeOnly = Engines.Passthrough.PerDeviceHalfPower.IsEnabled(vars.settings);
            _syncingHalfPower = false;
            HalfPowerToggle.IsEnabled = connected && App.ControlEngine != null;
            PinButton.IsEnabled = connected;
            PinStatusText.Text = !connected ? "Connect a Sysanix to set its PIN."
                : string.IsNullOrEmpty(vars.settings.PINCode) ? "No PIN set" : "PIN set";
            ProfilerButton.IsEnabled = connected && App.ControlEngine != null;
            SecretSettingsButton.Visibility = vars.settings?.SecretSettingsUnlocked == true
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void Binding_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            try
            {
                switch (e.PropertyName)
                {
                    case nameof(SettingsBinding.StartWithWindows):
                        SetStartWithWindows(_binding.StartWithWindows);
                        break;
                    case nameof(SettingsBinding.ScanTimeoutSeconds):
                        App.JsonSettingsManager?.TrySetSetting(nameof(SettingsBinding.ScanTimeoutSeconds), _binding.ScanTimeoutSeconds);
                        break;
                    case nameof(SettingsBinding.EnablePowerRampUp):
                        App.JsonSettingsManager?.TrySetSetting(nameof(SettingsBinding.EnablePowerRampUp), _binding.EnablePowerRampUp);
                        break;
                    case nameof(SettingsBinding.HalfPowerModeOnly) when !_syncingHalfPower:
                        await ApplyHalfPowerModeOnlyAsync(_binding.HalfPowerModeOnly);
                        break;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Settings: could not apply {e.PropertyName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Registers the running program in the current user's Windows start (the Run key), or
        /// removes it.
        /// </summary>
        private static void SetStartWithWindows(bool enabled)
        {
            using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if (enabled)
                run.SetValue("ZenbeTro", '"' + Environment.ProcessPath + '"');
            else
                run.DeleteValue("ZenbeTro", throwOnMissingValue: false);
        }

        /// <summary>
        /// Half power only reaches the charger through the control engine, bound to the connected
        /// Sysanix's link; the toggle then shows what was stored.
        /// </summary>
        private async Task ApplyHalfPowerModeOnlyAsync(bool enabled)
        {
            var engine = App.ControlEngine;
            if (engine != null && IsConnected)
            {
                await engine.OnHalfPowerModeOnlyChanged(enabled,
                    new PowerModeTarget(_ble!.currentDeviceAddress, _ble.ConnectionGeneration));
            }
            RefreshDeviceRows();
        }

        private async void PinButton_Click(object sender, RoutedEventArgs e)
        {
            if (!IsConnected) return;
            string pin;
            try
            {
                pin = await new SetPinCodeDialog(Window.GetWindow(this), vars.settings.PINCode).ShowDialogAsync();
            }
            catch (TaskCanceledException)
            {
                return;
            }
            // Cancel returns an empty PIN.
            if (string.IsNullOrEmpty(pin) || !IsConnected) return;

            _binding.Pin = pin;
            vars.settings.PINCode = pin;
            _settingsManager.SaveSettingsIfStored(vars.settings);
            await _ble!.SendString("AT+SPIN" + pin);
            RefreshDeviceRows();
        }

        private void FirmwareButton_Click(object sender, RoutedEventArgs e) => FirmwareUpdateWindow.Present();

        private void ProfilerButton_Click(object sender, RoutedEventArgs e)
        {
            var engine = App.ControlEngine;
            if (engine == null || !IsConnected) return;
            new PowerProfilerWindow(engine, _settingsManager, _ble!.currentDeviceAddress, _ble.ConnectionGeneration)
            {
                Owner = _mainWindow
            }.ShowDialog();
        }

        private void LogsButton_Click(object sender, RoutedEventArgs e)
        {
            var logs = new LogsView();
            logs.Dismissed += () => _mainWindow.DismissShellCover(logs);
            _mainWindow.PresentShellCover(logs);
        }

        private void SecretSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var settings = vars.settings;
            if (settings?.SecretSettingsUnlocked != true) return;
            var view = new SecretSettingsView(settings.BleHeartbeatSeconds);
            view.HeartbeatIntervalChanged += seconds =>
            {
                settings.BleHeartbeatSeconds = seconds;
                _settingsManager.SaveSettingsIfStored(settings);
                _ble?.SetHeartbeatIntervalSeconds(seconds);
            };
            view.LockRequested += () =>
            {
                settings.SecretSettingsUnlocked = false;
                _settingsManager.SaveSettingsIfStored(settings);
                _mainWindow.DismissShellCover(view);
                RefreshDeviceRows();
            };
            view.Dismissed += () => _mainWindow.DismissShellCover(view);
            _mainWindow.PresentShellCover(view);
        }
    }
}
