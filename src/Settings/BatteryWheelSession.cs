namespace ZenbeTro.Settings
{
    // One wheel gesture's delta accumulator.
    public sealed class BatteryWheelSession
    {
        // One notch is 120 WheelDelta units.
        public const int NotchDelta = 120;

        private double _accumulated;

        /// <summary>
        /// Returns whole notches and keeps the remainder, so small deltas add up across calls.
        /// Casting truncates toward zero, so with 60 then 90 the first call returns 0 and the
        /// second returns 1, leaving 30. Negative deltas give negative steps.
        /// </summary>
        public int AddDelta(int delta)
        {
            _accumulated += delta;
            int steps = (int)(_accumulated / NotchDelta);
            _accumulated -= steps * NotchDelta;
            return steps;
        }

        public void Reset() => _accumulated = 0;
    }
}
