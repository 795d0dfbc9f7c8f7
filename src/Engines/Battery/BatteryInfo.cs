/*
 * Reads battery data from BatteryInfoExtern.GetBatteryInformation and keeps the latest values as
 * properties. The constructor captures design capacity once, Refresh re-reads the rest, and
 * Degradation and EstimatedLifePercentage are recomputed from the current fields on every read.
 */
using ZenbeTro.Helpers;

namespace ZenbeTro.Engines.Battery;

public class BatteryInfo
{
    public uint CurrentChargeCapacity { get; private set; }

    public int MaxChargeCapacity { get; private set; }

    public int DesignMaxChargeCapacity { get; private set; }

    public int CycleCount { get; private set; }

    public uint Voltage { get; private set; }

    public int DischargeRate { get; private set; }

    public double Degradation { get { return CalculateDegradation(); } }

    public double EstimatedLifePercentage { get { return CalculateEstimatedLife(); } }

    /// <summary>
    /// Design capacity is read only here; Refresh never updates it. On failure every field stays
    /// zero, which reads as not reported.
    /// </summary>
    public BatteryInfo()
    {
        try
        {
            var batteryInformation = BatteryInfoExtern.GetBatteryInformation();
            DesignMaxChargeCapacity = batteryInformation.DesignedMaxCapacity;
            CycleCount = batteryInformation.CycleCount;

            // UpdateBatteryInfo catches and logs its own failures, keeping earlier values, so an
            // error there never reaches this catch.
            UpdateBatteryInfo();
            LoggingHelper.Log("BatteryInfo initialized successfully");
        }
        catch (Exception ex)
        {
            LoggingHelper.Log($"Failed to initialize BatteryInfo: {ex.Message}. Values stay unreported.");
            CycleCount = 0;
            DischargeRate = 0;
        }
    }

    public void Refresh()
    {
        try
        {
            UpdateBatteryInfo();
        }
        catch (Exception ex)
        {
            LoggingHelper.Log($"Failed to refresh battery info: {ex.Message}");
        }
    }

    private void UpdateBatteryInfo()
    {
        try
        {
            var batteryInformation = BatteryInfoExtern.GetBatteryInformation();

            CurrentChargeCapacity = batteryInformation.CurrentCapacity;
            MaxChargeCapacity = batteryInformation.FullChargeCapacity;
            CycleCount = batteryInformation.CycleCount;
            Voltage = batteryInformation.Voltage;
            DischargeRate = batteryInformation.DischargeRate;
        }
        catch (Exception ex)
        {
            LoggingHelper.Log($"Failed to update battery info: {ex.Message}. Keeping previous values.");
        }
    }

    public int GetWhForBatteryPercent(uint batteryPercent)
    {
        // Divides before multiplying, so the result truncates: with MaxChargeCapacity 4950 and 50
        // percent, 4950 / 100 = 49, then 49 * 50 = 2450 instead of 2475.
        return MaxChargeCapacity / 100 * (int)batteryPercent;
    }

    private double CalculateDegradation()
    {
        if (DesignMaxChargeCapacity > 0 && MaxChargeCapacity > 0)
        {
            // Full 4500 against design 5000 gives 10; a full capacity above design gives a
            // negative value that the clamp lifts to 0.
            var degradation = (1.0 - (double)MaxChargeCapacity / DesignMaxChargeCapacity) * 100;
            return Math.Max(0, Math.Min(100, degradation));
        }

        return 0;
    }

    private double CalculateEstimatedLife()
    {
        if (CycleCount > 0)
        {
            // Treats 500 cycles as fully worn: 250 cycles gives 50, and 500 or more gives 0.
            var cycleBasedLife = Math.Max(0, 100 - (CycleCount / 500.0) * 100);
            return Math.Max(0, Math.Min(100, cycleBasedLife));
        }

        // Reached only when the cycle count is zero, so life comes from degradation with floors of
        // 70, 40 and 10. For example, degradation 25 gives baseLife 75, and the second band
        // returns max(40, 65) = 65.
        var baseLife = 100 - Degradation;

        if (baseLife >= 80)
        {
            return Math.Max(70, baseLife);
        }
        else if (baseLife >= 60)
        {
            return Math.Max(40, baseLife - 10);
        }
        else
        {
            return Math.Max(10, baseLife - 20);
        }
    }
}
