using ZenbeTro.Common;
using ZenbeTro.Engines.Battery;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ZenbeTro.Pages
{
    /// <summary>
    /// Battery details read by <see cref="BatteryInfo"/>, with the charger's live output when one
    /// is connected. Back returns to the page that opened it.
    /// </summary>
    public partial class BatteryInfoPopup : Page
    {
        private readonly IPageManager _pageManager;
        private readonly BluetoothEngine _ble;
        private readonly BatteryInfo _batteryInfo;
        private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(5) };

        public BatteryInfoPopup(IPageManager pageManager, BluetoothEngine ble, BatteryInfo batteryInfo)
        {
            _pageManager = pageManager;
            _ble = ble;
            _batteryInfo = batteryInfo;
            InitializeComponent();

            BatteryInfoHeader.BackButtonCommand = async () => { await _pageManager.Back(); };
            _refreshTimer.Tick += (_, _) => Refresh();
            Loaded += (_, _) => { Refresh(); _refreshTimer.Start(); };
            Unloaded += (_, _) => _refreshTimer.Stop();
        }

        private void Refresh()
        {
            _batteryInfo.Refresh();

            // Capacities are reported in mWh and the voltage in mV.
            CurrentChargeText.Text = $"{_batteryInfo.CurrentChargeCapacity / 1000.0:F1} Wh";
            FullChargeText.Text = $"{_batteryInfo.MaxChargeCapacity / 1000.0:F1} Wh";
            DesignCapacityText.Text = $"{_batteryInfo.DesignMaxChargeCapacity / 1000.0:F1} Wh";
            WearText.Text = $"{_batteryInfo.Degradation:F1}%";
            CycleCountText.Text = _batteryInfo.CycleCount > 0 ? _batteryInfo.CycleCount.ToString() : "Not reported";
            EstimatedLifeText.Text = $"{_batteryInfo.EstimatedLifePercentage:F0}%";
            VoltageText.Text = $"{_batteryInfo.Voltage / 1000.0:F2} V";
            // The rate is in mW: positive while charging, negative while discharging.
            RateText.Text = _batteryInfo.DischargeRate == 0
                ? "Idle"
                : $"{Math.Abs(_batteryInfo.DischargeRate) / 1000.0:F1} W {(_batteryInfo.DischargeRate > 0 ? "charging" : "discharging")}";

            var reading = _ble?.IsConnected == true ? _ble.GetFreshPowerReading() : null;
            ChargerOutputText.Text = reading == null
                ? "Not connected"
                : $"{reading.Volts:F2} V · {reading.Amps:F2} A · {reading.Watts:F1} W";
        }
    }
}
