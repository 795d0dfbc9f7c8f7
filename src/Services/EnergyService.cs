/*
 * Turns current and voltage readings into a power value, records the sample through
 * VariablesSingleton and publishes watts, amps and volts to ValuesChanged subscribers. The last
 * published values are kept, and the base class timer replays them through Apply while their
 * Received flag is false.
 */
using static ZenbeTro.Engines.ChargingProfileRecorder;
using ZenbeTro.Models;

namespace ZenbeTro.Services
{
    public class EnergyService : MessageHandlerBase, IEnergyService
    {
        private StatusMessageArgs<(double Watts, double Amps, double Volts)> _currentValuesStatusMessage;

        public event ValuesChangedHandler ValuesChanged;

        public void UpdateValues(double amps, double volts, BleSession session)
            => Apply(amps, volts, session, isNewReading: true);

        private void Apply(double amps, double volts, BleSession session, bool isNewReading)
        {
            // Power is the product of the two readings: 2 A at 5 V gives 10 W.
            var watts = amps * volts;

            VariablesSingleton.Instance.AddPowerSample(
                watts,
                amps,
                volts,
                BatteryEngine.IsBatteryCharging,
                session,
                isNewReading);

            var values = (Watts: watts, Amps: amps, Volts: volts);
            _currentValuesStatusMessage = new StatusMessageArgs<(double Watts, double Amps, double Volts)>
            {
                Content = values
            };

            ValuesChanged?.Invoke(watts, amps, volts, _currentValuesStatusMessage);
        }

        protected override void CheckMessagesToBeSent()
        {
            if (_currentValuesStatusMessage is not null && !_currentValuesStatusMessage.Received)
            {
                // Replays pass no session and mark the sample as not new, then raise the event
                // again with a fresh, unreceived args object.
                Apply(_currentValuesStatusMessage.Content.Amps, _currentValuesStatusMessage.Content.Volts, default, isNewReading: false);
            }
        }
    }
}
