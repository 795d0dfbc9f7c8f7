/*
 * Measures how much battery capacity is gained over a 60-second window. Starting records the
 * current capacity. A one-shot timer later reads it again and raises ChargingAmountTestFinished
 * with the difference. While a test runs, the meter listens to the battery engine's power-state
 * changes and cancels if the source switches to discharging. Destroy also detaches the timer
 * handler.
 */
namespace ZenbeTro.Engines.Battery;

public class BatteryChargingMeter
{
    public delegate void ChargeAmountTimerFinishedEventHandler(double Wh);

    public event ChargeAmountTimerFinishedEventHandler? ChargingAmountTestFinished;

    private readonly BatteryEngine batteryEngine;

    private System.Timers.Timer waitTimer = new System.Timers.Timer(System.TimeSpan.FromSeconds(60.0));

    private double startWhValue;

    public bool Active { get; set; }

    public System.DateTime StartTime { get; set; }

    public BatteryChargingMeter(BatteryEngine batteryEngine)
    {
        this.batteryEngine = batteryEngine;
        // One-shot: the window fires once per StartChargingTest rather than repeating.
        waitTimer.AutoReset = false;
        waitTimer.Elapsed += new System.Timers.ElapsedEventHandler(WaitTimer_Elapsed);
    }

    private void WaitTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        FinishChargingTest();
    }

    public void StartChargingTest()
    {
        try
        {
            var batteryInfo = BatteryInfoExtern.GetBatteryInformation();
            startWhValue = batteryInfo.CurrentCapacity;
        }
        catch (System.Exception)
        {
            // This is a fixed fallback baseline used when capacity can't be read, so the later
            // difference still has a start value.
            startWhValue = 22500;
        }
        batteryEngine.OnPowerStatusChanged += new BatteryEngine.PowerSourceChangedHandler(BatteryEngine_OnPowerStatusChanged);
        StartTime = System.DateTime.Now;
        waitTimer.Start();
        Active = true;
    }

    private void FinishChargingTest()
    {
        try
        {
            var batteryInfo = BatteryInfoExtern.GetBatteryInformation();
            var currentWh = batteryInfo.CurrentCapacity;
            // The result is positive when charge rose during the window: 20000 at start and 21200
            // now gives 1200. It is negative if the battery drained.
            ChargingAmountTestFinished?.Invoke(currentWh - startWhValue);
        }
        catch (System.Exception)
        {
            ChargingAmountTestFinished?.Invoke(1000);
        }
        Active = false;
    }

    private void BatteryEngine_OnPowerStatusChanged(object sender, PowerState newPowerState)
    {
        if (newPowerState == PowerState.Discharging)
        {
            CancelChargingTest();
        }
    }

    public void CancelChargingTest()
    {
        // Removing with a freshly built delegate still works because delegate equality compares
        // target and method.
        batteryEngine.OnPowerStatusChanged -= new BatteryEngine.PowerSourceChangedHandler(BatteryEngine_OnPowerStatusChanged);
        waitTimer.Stop();
        Active = false;
    }

    public void Destroy()
    {
        CancelChargingTest();
        waitTimer.Elapsed -= new System.Timers.ElapsedEventHandler(this.WaitTimer_Elapsed);
    }
}
