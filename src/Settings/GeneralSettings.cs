/*
 * Holds general settings with defaults for scanning, signal filtering, charge timing, power
 * ramping and the last connected device address, plus a device profile whose charge table is
 * filled when the profile is constructed.
 */
using ZenbeTro.Managers;
using System.Collections.Generic;

namespace ZenbeTro.Settings
{
    public class GeneralSettings
    {
        public GeneralSettings()
        {

        }

        public int ScanTimeoutSeconds { get; set; } = Constants.DefaultScanTime;
        public int RSSIFilterValue { get; set; } = -100;
        /// <summary>
        /// These defaults copy BatteryManager's current values each time a GeneralSettings instance
        /// is created, so later changes to those values do not update an existing instance.
        /// </summary>
        public int ChargeTimePerPercent { get; set; } = BatteryManager.CurrentChargeTime;
        public int DischargeTimePerPercent { get; set; } = BatteryManager.CurrentDischargeTime;

        public int PowerRampDelaySeconds { get; set; } = 20;

        public double PowerRampEarlyExitWatts { get; set; } = 0.0;
        public DeviceProfileStructure DeviceProfileStruct { get; set; } = new DeviceProfileStructure();

        public ulong LastConnectedDeviceAddress { get; set; } = 0;

        public class DeviceProfileStructure
        {
            public string Name { get; set; } = "This device";
            public List<ChargeStructure> Data { get; set; } = new List<ChargeStructure>();

            public DeviceProfileStructure()
            {
                // Data starts with exactly 100 default ChargeStructure entries, one for each index
                // from 0 to 99.
                for (int i = 0; i < 100; i++)
                {
                    Data.Add(new ChargeStructure());
                }
            }
        }

        public class ChargeStructure
        {
            public long Duration { get; set; }
            public double Volts { get; set; }
            public double Amps { get; set; }
            public double WattHours { get; set; }
            public double Watts { get; set; }
            public double Temperature { get; set; }
            public int MeasurementCount { get; set; }
        }
    }
}
