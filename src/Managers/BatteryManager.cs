/*
 * Estimates how many seconds the battery takes to move by one percent, separately for discharging
 * and for charging. A one-second timer polls BatteryEngine and passes the same baseline level to
 * two small state machines, one per direction. Each machine arms when the level first changes and
 * then times the next one-percent step against a start time the two share. A new timing that
 * differs from the stored static value by more than five seconds replaces it and is announced
 * through the settings singleton.
 */
using ZenbeTro.Helpers;

namespace ZenbeTro.Managers;

public class BatteryManager
{
    // The time in seconds it takes to charge or discharge the battery by 1% (now just shows how much it takes the current app instance)
    public static int CurrentDischargeTime = 140;
    public static int CurrentChargeTime = 140;

    private bool measureDischargeRate = false;
    private bool measureChargeRate = false;
    private readonly System.Timers.Timer timer = new System.Timers.Timer(TimeSpan.FromSeconds(1));
    /// <summary>
    /// Start of the step being timed, shared by both measurements. This works because at the end of
    /// each tick at most one of the two flags is set: the discharge check disarms on charging and
    /// the charge check disarms on not charging.
    /// </summary>
    private DateTime chargingRateTimeStart = DateTime.Now;
    /// <summary>
    /// This is the baseline each reading is compared with. It is read once when the instance is
    /// built and then rewritten by both measure methods.
    /// </summary>
    private int firstMeasuredChargeLevel = (int)BatteryEngine.ChargeLevel;
    private readonly VariablesSingleton vars = VariablesSingleton.Instance;
    
    public BatteryManager()
    {
        // Measuring begins as soon as the manager is constructed. Elapsed is raised on a
        // thread-pool thread every second.
        timer.Elapsed += Timer_Elapsed;
        timer.Start();
    }

    private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // Both checks get the baseline captured here, so the charge check compares against the
        // level from before the discharge check may have overwritten the field.
        int baselineLevel = firstMeasuredChargeLevel;
        MeasureDischargeRate(baselineLevel);
        MeasureChargeRate(baselineLevel);
    }

    private void MeasureDischargeRate(int measuredChargeLevel)
    {
        bool isCharging = BatteryEngine.IsBatteryCharging;
        int chargeLevel = (int)BatteryEngine.ChargeLevel;

        // Timing starts only on a level change, so the first timed step begins at a percentage
        // boundary and not partway through a step. For example, with a baseline of 80 and a
        // reading of 79, the clock starts now, the check arms, and the baseline becomes 79.
        if (!measureDischargeRate && !isCharging)
        {
            if (measuredChargeLevel != chargeLevel)
            {
                chargingRateTimeStart = DateTime.Now;
                measureDischargeRate = true;
            }
            firstMeasuredChargeLevel = chargeLevel;
        }
        else if ((measureDischargeRate && isCharging))
        {
            // Charging started in the middle of a discharge measurement, so the partial timing is
            // dropped and the current level becomes the new baseline.
            firstMeasuredChargeLevel = chargeLevel;
            measureDischargeRate = false;
        }
        else if (measureDischargeRate && !isCharging)
        {
            if (measuredChargeLevel != chargeLevel)
            {
                TimeSpan dischargeTimeSpan = DateTime.Now - chargingRateTimeStart;
                double dischargeTimeDouble = dischargeTimeSpan.TotalSeconds;
                // Truncated to whole seconds, so a step of 150.9 s counts as 150.
                int dischargeTimeInt = (int)dischargeTimeDouble;
                int levelDifference = Math.Abs(measuredChargeLevel - chargeLevel);

                // Only a single-percent step that differs from the stored value by more than five
                // seconds is accepted. With 140 stored, a 150 s step from 79 to 78 differs by 10,
                // so the value becomes 150. A 143 s step leaves 140 in place.
                if (Math.Abs(dischargeTimeInt - CurrentDischargeTime) > 5 && levelDifference == 1)
                {
                    LoggingHelper.Log($"Current discharge rate time {dischargeTimeDouble:0}", "BatteryManager");
                    CurrentDischargeTime = dischargeTimeInt;
                    vars.AnnounceSettingsUpdated("CurrentDischargeTime");
                }
                else if (levelDifference > 1)
                {
                    // A jump of two or more percent in one step is logged, and its timing is
                    // discarded.
                    LoggingHelper.Log($"Abnormal battery charge level change. Most probably the app was frozen while it was discharging. Last measured charge level {measuredChargeLevel} Current measured charge level {chargeLevel}");
                    measuredChargeLevel = chargeLevel;
                }
                // The baseline is not updated here. On the next tick it still differs from the
                // reading, so the idle branch re-arms right away and starts timing the next step.
                measureDischargeRate = false;
            }

        }
    }

    private void MeasureChargeRate(int measuredChargeLevel)
    {
        bool isCharging = BatteryEngine.IsBatteryCharging;
        int chargeLevel = (int)BatteryEngine.ChargeLevel;

        // This mirrors the discharge check with the charging condition reversed. The clock starts
        // at the first level change seen while charging.
        if (!measureChargeRate && isCharging)
        {
            if (measuredChargeLevel != chargeLevel)
            {
                chargingRateTimeStart = DateTime.Now;
                measureChargeRate = true;
            }
            firstMeasuredChargeLevel = chargeLevel;
        }
        else if (measureChargeRate && !isCharging)
        {
            // Charging stopped during a measurement, so the partial timing is dropped and the
            // baseline is reset.
            firstMeasuredChargeLevel = chargeLevel;
            measureChargeRate = false;
        }
        else if ((measureChargeRate && isCharging))
        {
            if (measuredChargeLevel != chargeLevel)
            {
                TimeSpan chargeTimeSpan = DateTime.Now - chargingRateTimeStart;
                double chargeTimeDouble = chargeTimeSpan.TotalSeconds;
                int chargeTimeInt = (int)chargeTimeDouble;
                int levelDifference = Math.Abs(measuredChargeLevel - chargeLevel);

                // The same acceptance rule as for discharging: a one-percent step that differs
                // from the stored charge time by more than five seconds.
                if (Math.Abs(chargeTimeInt - CurrentChargeTime) > 5 && levelDifference == 1)
                {
                    LoggingHelper.Log($"Current charge rate time {chargeTimeDouble:0}", "BatteryManager");
                    CurrentChargeTime = chargeTimeInt;
                    vars.AnnounceSettingsUpdated("CurrentChargeTime");
                }
                else if (levelDifference > 1)
                {
                    // A jump of two or more percent is logged, and its timing is not used.
                    LoggingHelper.Log($"Abnormal battery charge level change. Most probably the app was frozen while it was charging. Last measured charge level {measuredChargeLevel} Current measured charge level {chargeLevel}");
                    measuredChargeLevel = chargeLevel;
                }
                measureChargeRate = false;
            }
        }
    }
}
