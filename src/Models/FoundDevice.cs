/*
 * Wraps one scan result as a bindable list item. The constructor copies the name, the formatted
 * address and the signal strength out of a MyScanResult and keeps the result for a later
 * connection attempt. Connecting and Testing raise PropertyChanged so a bound view can update as
 * they change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZenbeTro.Models
{
    public class FoundDevice : INotifyPropertyChanged
    {
        private bool connecting;
        private bool testing;
        public string DeviceName { get; set; }
        public string DeviceMAC { get; set; }
        public string DeviceSignalStrength { get; set; }

        public bool Connecting
        {
            get => connecting;
            set { connecting = value; NotifyPropertyChanged(nameof(Connecting)); }
        }

        public bool Testing
        {
            get => testing;
            set { testing = value; NotifyPropertyChanged(nameof(Testing)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Every caller passes nameof explicitly, so the CallerMemberName default only applies if a
        /// caller omits the argument.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // Keep ScanResult for later connection attempt
        public MyScanResult ScanResult { get; set; }

        // Default constructor for WPF XAML compatibility
        public FoundDevice()
        {
        }

        public FoundDevice(MyScanResult scanResult)
        {
            ScanResult = scanResult;
            DeviceName = scanResult.deviceName;
            DeviceMAC = BluetoothEngine.MacToHex(scanResult.deviceAddress);
            // RSSI is shown as text with a unit suffix, e.g. -67 becomes "-67 dBm".
            DeviceSignalStrength = $"{scanResult.RSSI} dBm";
            // These go through the properties, but no handler can be attached yet while the
            // constructor runs.
            Connecting = false;
            Testing = false;
        }
    }
}
