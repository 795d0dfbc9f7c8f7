/*
 * Holds one charging measurement. Every reading is a nullable double, so a reading that was never
 * set stays null rather than zero.
 */
namespace ZenbeTro.Settings
{
    public class ChargingProfileSample
    {
        public double? Watts { get; set; }
        public double? Amps { get; set; }
        public double? WattHours { get; set; }
        public double? ChargerVolts { get; set; }
        public double? ThermalLevel { get; set; }
        public double? DurationSeconds { get; set; }
    }
}
