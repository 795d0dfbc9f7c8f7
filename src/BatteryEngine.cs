using System;
using System.ComponentModel;
using System.Timers;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;
using ZenbeTro.Engines.Battery;
using ZenbeTro.Helpers;
using ZenbeTro.Services;
using TaskScheduler = System.Threading.Tasks.TaskScheduler;

namespace ZenbeTro
{
    /// <summary>
    /// Polls the system battery status, publishes charge, charging and power-line state for
    /// binding, and raises OnPowerStatusChanged only on a confirmed AC-line change.
    /// </summary>
    public class BatteryEngine : INotifyPropertyChanged
    {
        public delegate void PowerSourceChangedHandler(object sender, PowerState newPowerState);

        public event PowerSourceChangedHandler OnPowerStatusChanged;
        public static PowerStatus PowerStatus => SystemInformation.PowerStatus;
        private readonly ISystemEventsService? _systemEventsService;

        // Returned by ChargeLevel when no valid percent has been observed and no last-known value exists.
        public const uint UnknownChargeLevel = 0xFFFFFFFF;

        // Cached atomically so the static UI property never sees a torn value.
        private static int lastValidChargeLevel = -1;

        // One native read parsed into a snapshot. A valid percent is cached;
        // no state is adopted and no event is fired here.
        public static BatteryPowerSnapshot ReadSnapshot()
        {
            // Line status, flags and percent all come from the same native call, so they never mix
            // two readings.
            var snapshot = BatteryPowerSnapshot.Parse(
                SystemPowerStatusNative.TryRead(out var native),
                native.ACLineStatus, native.BatteryFlag, native.BatteryLifePercent);
            if (snapshot.IsValid)
                Volatile.Write(ref lastValidChargeLevel, (int)snapshot.Percent);
            return snapshot;
        }

        public static PowerState CurrentPowerState
        {
            get
            {
                var snapshot = ReadSnapshot();
                return GetPowerStateFromPowerLineStatus(ToPowerLineStatus(snapshot.Line));
            }
        }

        public static uint ChargeLevel
        {
            get
            {
                var snapshot = ReadSnapshot();
                if (snapshot.IsValid) return snapshot.Percent;
                var last = Volatile.Read(in lastValidChargeLevel);
                // -1 means no valid percent has ever been read. In that case the caller gets
                // UnknownChargeLevel rather than 0.
                return last >= 0 ? (uint)last : UnknownChargeLevel;
            }
        }

        public static bool IsBatteryCharging => ReadSnapshot().IsCharging;

        // Last accepted charge status.
        public BatteryChargeStatus Status { get; private set; }

        // The service's last accepted percent. This intentionally falls back
        // through sentinel/lag frames rather than reporting an unknown/0.
        public uint chargeLevel => percent.LastKnownPercent;

        // Whether the retained value is a verified current reading. False while
        // a lagging pair is still being confirmed or before any valid sample.
        public bool HasCurrentPercent => percent.HasCurrentPercent;

        public bool TryGetCurrentPercent(out uint level) => percent.TryGetCurrent(out level);
        public bool IsCharging { get; private set; }
        private VariablesSingleton vars = VariablesSingleton.Instance;
        public PowerLineStatus PowerLineStatus { get; private set; } = PowerLineStatus.Unknown;
        public PowerLineStatus CurrentPowerSource => PowerLineStatus;

        // A power-source event fires only on a confirmed AC-line transition,
        // not on a single raw mismatch between two reads.
        private readonly ConfirmedAcLine confirmedAcLine = new();

        public DateTime LastPowerSourceEventTime { get; private set; } = DateTime.MinValue;

        // The poller's percent state; the transitions live in BatteryPercentState.
        private BatteryPercentState percent = BatteryPercentState.Initial;

        public BatteryEngine(
            ISystemEventsService? systemEventsService,
            int updateInterval = 1)  // Set to 1 second
        {
            _systemEventsService = systemEventsService;
            // updateInterval is in seconds. The timer raises Elapsed on a pool thread, so the
            // handlers run off the UI thread.
            updateTimer = new System.Timers.Timer(TimeSpan.FromSeconds(updateInterval));
            updateTimer.Elapsed += UpdateTimer_Elapsed;
        }

        private void UpdateTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            UpdateBatteryInfo();
        }

        public void StartTimer()
        {
            // Update once before starting the timer
            UpdateBatteryInfo();
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            updateTimer.Start();
        }

        public void StopTimer()
        {
            SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
            updateTimer.Stop();
        }

        // One native read → one snapshot, so every value below comes from the
        // same reading.
        public void UpdateBatteryInfo()
        {
            try
            {
                var snapshot = ReadSnapshot();

                // The charging profile recorder sees every poll, before any early exit.
                vars.ChargingProfileRecorder.OnBatteryPoll(snapshot);

                if (!snapshot.NativeSucceeded)
                {
                    // Native read failed: keep the previous state.
                    return;
                }

                // The raw flag byte is cast straight to the WinForms enum, so values the enum does
                // not name pass through unchanged.
                Status = (BatteryChargeStatus)snapshot.ChargeFlags;
                // The previous state is kept so the change notification fires only when Apply
                // actually produced a different state.
                var oldPercent = percent;
                percent = percent.Apply(snapshot);

                PowerLineStatus = ToPowerLineStatus(snapshot.Line);
                var powerState = GetPowerStateFromPowerLineStatus(PowerLineStatus);

                // A valid reading decides charging; without a system battery
                // it can never be charging.
                OldChargingState = IsCharging;
                if (snapshot.IsValid) IsCharging = snapshot.IsCharging;
                else if (!snapshot.HasSystemBattery) IsCharging = false;

                NotifyPropertyChanged(nameof(Status));
                NotifyPropertyChanged(nameof(CurrentPowerSource));

                if (oldPercent != percent)
                    NotifyPropertyChanged(nameof(chargeLevel));

                if (OldChargingState != IsCharging)
                    NotifyPropertyChanged(nameof(IsCharging));

                // Observe is true only for a confirmed transition, so a single mismatching read
                // neither logs nor fires the event.
                if (confirmedAcLine.Observe(snapshot.Line, out var previousLine))
                {
                    LoggingHelper.Log($"BatteryEngine: Power line status changed from {previousLine} to {snapshot.Line}");
                    LastPowerSourceEventTime = DateTime.Now;

                    NotifyPropertyChanged(nameof(LastPowerSourceEventTime));

                    // powerState comes from this same snapshot, so the event agrees with the
                    // logged line status.
                    OnPowerStatusChanged?.Invoke(this, powerState);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"BatteryEngine: Failed to update battery info: {ex.Message}");
            }
        }

        public static PowerState GetPowerStateFromPowerLineStatus(PowerLineStatus powerLineStatus)
        {
            switch (powerLineStatus)
            {
                case PowerLineStatus.Offline:
                    return PowerState.Discharging;

                case PowerLineStatus.Online:
                    return PowerState.Charging;

                default:
                    return PowerState.Stable;
            }
        }

        /// <summary>
        /// Any line state other than Offline or Online maps to Unknown, which
        /// GetPowerStateFromPowerLineStatus reports as Stable.
        /// </summary>
        private static PowerLineStatus ToPowerLineStatus(Engines.Battery.AcLineState line) => line switch
        {
            Engines.Battery.AcLineState.Offline => PowerLineStatus.Offline,
            Engines.Battery.AcLineState.Online => PowerLineStatus.Online,
            _ => PowerLineStatus.Unknown
        };

        private async void SystemEvents_PowerModeChanged(object? sender, PowerModeChangedEventArgs e)
        {
            try
            {
                if (e == null)
                {
                    LoggingHelper.Log("BatteryEngine: SystemEvents_PowerModeChanged invoked with null args");
                    return;
                }

                if (_systemEventsService == null)
                {
                    LoggingHelper.Log("BatteryEngine: SystemEvents_PowerModeChanged skipped - _systemEventsService is null");
                    return;
                }

                // Resume and StatusChange both clear the suspended flag. Only Suspend sets it.
                vars.isSuspended = e.Mode == PowerModes.Suspend;

                // The recorder is reset on every mode change so a charging profile never spans a
                // sleep or a mode switch.
                vars.ChargingProfileRecorder.Reset();

                _systemEventsService.SetPowerState(CurrentPowerState);

                // The event time is updated even when the line has not changed.
                LastPowerSourceEventTime = DateTime.Now;

                UpdateBatteryInfo();
                LoggingHelper.Log($"PowerModeChanged {e.Mode}");

                if (e.Mode == PowerModes.Suspend)
                {
                    await _systemEventsService.EnterSleepAsync();
                }
                else if (e.Mode == PowerModes.Resume)
                {
                    await _systemEventsService.ExitSleepAsync();
                }

                NotifyPropertyChanged(nameof(CurrentPowerSource));
                NotifyPropertyChanged(nameof(LastPowerSourceEventTime));
            }
            catch (Exception ex)
            {
                try
                {
                    LoggingHelper.Log($"BatteryEngine: SystemEvents_PowerModeChanged failed: {ex.Message}");
                }
                catch
                {
                    // Swallow logging errors inside the fallback to avoid rethrowing
                    // from an async-void context and crashing the process.
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private bool OldChargingState;
        private System.Timers.Timer? updateTimer;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
