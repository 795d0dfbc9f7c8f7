/*
 * Exposes settings to data binding and raises PropertyChanged on every property set. Seven
 * properties read and write straight through to the Settings.Settings object passed in.
 * ScanTimeoutSeconds, EnablePowerRampUp and HalfPowerModeOnly are held only in this object, start
 * from the constructor arguments, and changes to them never reach Settings.
 */
using System.ComponentModel;

namespace ZenbeTro.Pages
{
    /// <summary>
    /// Settings binding class that exposes settings as properties for data binding
    /// </summary>
    internal class SettingsBinding : INotifyPropertyChanged
    {
        /// <summary>
        /// Reads and writes go straight to this instance, so other code holding the same object
        /// sees changes at once.
        /// </summary>
        private readonly Settings.Settings _settings;
        private int _scanTimeoutSeconds;
        private bool _enablePowerRampUp;
        private bool _halfPowerModeOnly;

        /// <summary>
        /// Power ramp-up defaults to on and half-power-only to off when the caller omits them.
        /// </summary>
        public SettingsBinding(Settings.Settings settings, int scanTimeoutSeconds, bool enablePowerRampUp = true, bool halfPowerModeOnly = false)
        {
            _settings = settings;
            _scanTimeoutSeconds = scanTimeoutSeconds;
            _enablePowerRampUp = enablePowerRampUp;
            _halfPowerModeOnly = halfPowerModeOnly;
        }

        public bool StartWithWindows
        {
            get => _settings.StartWithWindows;
            set
            {
                // The notification is raised after the write, so if the Settings setter throws, no
                // PropertyChanged is raised; it is also raised when the value is unchanged.
                _settings.StartWithWindows = value;
                OnPropertyChanged(nameof(StartWithWindows));
            }
        }

        public bool HideOnStart
        {
            get => _settings.HideOnStart;
            set
            {
                _settings.HideOnStart = value;
                OnPropertyChanged(nameof(HideOnStart));
            }
        }

        public int ChargingLimit
        {
            get => _settings.ChargingLimit;
            set
            {
                // No range check here; whatever value a bound control sends is passed to Settings
                // unchanged.
                _settings.ChargingLimit = value;
                OnPropertyChanged(nameof(ChargingLimit));
            }
        }

        public bool PreventSleepOnLidClosed
        {
            get => _settings.PreventSleepOnLidClosed;
            set
            {
                _settings.PreventSleepOnLidClosed = value;
                OnPropertyChanged(nameof(PreventSleepOnLidClosed));
            }
        }

        public string Pin
        {
            get => _settings.Pin;
            set
            {
                _settings.Pin = value;
                OnPropertyChanged(nameof(Pin));
            }
        }

        public bool StealthMode
        {
            get => _settings.StealthMode;
            set
            {
                _settings.StealthMode = value;
                OnPropertyChanged(nameof(StealthMode));
            }
        }

        public ulong BluetoothAddress
        {
            get => _settings.BluetoothAddress;
            set
            {
                _settings.BluetoothAddress = value;
                OnPropertyChanged(nameof(BluetoothAddress));
            }
        }

        /// <summary>
        /// Changing this updates only the local field and does not touch Settings.
        /// </summary>
        public int ScanTimeoutSeconds
        {
            get => _scanTimeoutSeconds;
            set
            {
                _scanTimeoutSeconds = value;
                OnPropertyChanged(nameof(ScanTimeoutSeconds));
            }
        }

        public bool EnablePowerRampUp
        {
            get => _enablePowerRampUp;
            set
            {
                _enablePowerRampUp = value;
                OnPropertyChanged(nameof(EnablePowerRampUp));
            }
        }

        public bool HalfPowerModeOnly
        {
            get => _halfPowerModeOnly;
            set
            {
                _halfPowerModeOnly = value;
                OnPropertyChanged(nameof(HalfPowerModeOnly));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Takes the name explicitly; each setter passes nameof of its own property.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
