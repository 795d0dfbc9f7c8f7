/*
 * Lists the remembered Bluetooth devices in a window and lets the user forget one or all of them.
 * Reload rebuilds the rows from the stored device history and per-device profiles, then rebinds
 * the list and swaps between the empty and list views. The delete command, the Delete key and the
 * Clear All button all go through ForgetDevices, which writes the change and calls Reload again.
 * Failures appear in ErrorText and do not close the window.
 */
using System.Windows;
using System.Windows.Input;

namespace ZenbeTro.Dialogs;

public partial class KnownDevicesDialog : Window
{
    public sealed record KnownDeviceRow(
        ulong Address,
        string Name,
        string Mac,
        bool HasPowerDelivery,
        DateTimeOffset? LastConnected)
    {
        public bool IsLaptop => Name.Contains("laptop", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Keeps only the last eight characters, so "00:11:22:33:44:55" becomes "33:44:55".
        /// </summary>
        public string ShortIdentifier => Mac.Length <= 8 ? Mac : Mac[^8..];
        public string Display => Name + ", " + Mac + (HasPowerDelivery ? ", PD" : "");
        public string LastConnectedText
        {
            get
            {
                if (LastConnected is not { } connected)
                    return "Last connected time unavailable";

                // A future timestamp gives a negative span, which falls into "Just now".
                var elapsed = DateTimeOffset.UtcNow - connected;
                if (elapsed.TotalSeconds < 60) return "Just now";
                // Counts are truncated, so 90 minutes has TotalHours 1.5 and shows "1 hr ago".
                if (elapsed.TotalMinutes < 60) return $"{(int)elapsed.TotalMinutes} min ago";
                if (elapsed.TotalHours < 24) return $"{(int)elapsed.TotalHours} hr ago";
                return $"{(int)elapsed.TotalDays}d ago";
            }
        }
    }

    /// <summary>
    /// The list bound to DeviceList; it is cleared and refilled in place by Reload.
    /// </summary>
    private readonly List<KnownDeviceRow> rows = [];

    public KnownDevicesDialog()
    {
        InitializeComponent();
        Reload();
    }

    private void Reload()
    {
        rows.Clear();
        try
        {
            if (App.SettingsManager != null && App.JsonSettingsManager != null)
            {
                foreach (var (address, lastConnected) in App.JsonSettingsManager.ReadKnownDeviceHistory(
                    App.SettingsManager.ReadKnownDeviceAddresses)
                    .OrderByDescending(entry => entry.Value))
                {
                    var profile = App.SettingsManager.ReadStoredDeviceProfile(address);
                    var settings = profile.Settings;
                    rows.Add(new KnownDeviceRow(
                        address,
                        string.IsNullOrWhiteSpace(settings?.DeviceName) ? "Sysanix" : settings.DeviceName,
                        string.IsNullOrWhiteSpace(settings?.DeviceAddressHex)
                            ? BluetoothEngine.MacToHex(address)
                            : settings.DeviceAddressHex,
                        settings?.HasPowerDeliveryCapability ?? false,
                        lastConnected));
                }
            }
        }
        catch (Exception ex)
        {
            // Rows added before the exception are still shown below.
            ShowError("Could not read known devices: " + ex.Message);
        }

        // Clearing ItemsSource first forces WPF to rebind, because assigning the same unchanged
        // list instance again would not refresh the view.
        DeviceList.ItemsSource = null;
        DeviceList.ItemsSource = rows;
        var hasRows = rows.Count > 0;
        EmptyState.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
        ListState.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
        ClearButton.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
        DeviceCountText.Text = $"Known Devices ({rows.Count})";
    }

    private void DeleteRow_CanExecute(
        object sender,
        CanExecuteRoutedEventArgs e) =>
        e.CanExecute = e.Parameter is KnownDeviceRow;

    private void DeleteRow_Executed(
        object sender,
        ExecutedRoutedEventArgs e)
    {
        if (e.Parameter is KnownDeviceRow row)
            ForgetDevices([row.Address]);
    }

    private void DeviceList_KeyDown(object sender, KeyEventArgs e)
    {
        // Ignoring key repeats means holding Delete removes only one device per press.
        if (e.Key != Key.Delete || e.IsRepeat || DeviceList.SelectedItem is not KnownDeviceRow row)
            return;

        // Marking the event handled stops the Delete key from also being processed further up.
        e.Handled = true;
        ForgetDevices([row.Address]);
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // The count in the prompt and the addresses removed both come from the rows as they are
        // when the button is clicked.
        var addresses = rows.Select(row => row.Address).ToArray();
        var prompt = DesktopWarningDialog.Create(
            this,
            "Clear All Devices?",
            $"This will remove all {addresses.Length} known devices from the list. You'll need to scan for them again on next connection.",
            "Clear All");
        if (prompt.ShowDialog() == true)
            ForgetDevices(addresses);
    }

    private void ForgetDevices(IEnumerable<ulong> addresses)
    {
        try
        {
            // Fails when either settings manager is missing or when the forget call does not
            // return true.
            if (App.SettingsManager == null || App.JsonSettingsManager?.TryForgetKnownDevices(
                    addresses, App.SettingsManager.ReadKnownDeviceAddresses) != true)
            {
                ShowError("Could not update the Known Devices list.");
                return;
            }

            // A successful update clears any earlier error before the list is rebuilt.
            ErrorText.Visibility = Visibility.Collapsed;
            Reload();
        }
        catch (Exception ex)
        {
            ShowError("Could not update the Known Devices list: " + ex.Message);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
