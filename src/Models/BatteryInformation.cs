namespace ZenbeTro.Models
{
    /// <summary>
    /// Battery information extracted from charger status response
    /// </summary>
    public class BatteryInformation
    {
        /// <summary>
        /// Current capacity and voltage are unsigned, while the remaining fields are signed and
        /// could hold negative values.
        /// </summary>
        public uint CurrentCapacity { get; set; }
        public int DesignedMaxCapacity { get; set; }
        public int FullChargeCapacity { get; set; }
        public uint Voltage { get; set; }
        public int DischargeRate { get; set; }
        public int CycleCount { get; set; }
    }
}
