/*
 * Turns Windows power-mode notifications into this service's PowerStateChanged event, passing
 * along the state read from BatteryEngine. It also lets callers raise the sleep events themselves.
 * Sleep handlers return a Task, which the caller can await. Dispose must be called to detach from
 * the static SystemEvents event.
 */
using Microsoft.Win32;
using System;
using System.Threading.Tasks;

namespace ZenbeTro.Services
{
    public class SystemEventsService : ISystemEventsService, IDisposable
    {
        #region Events

        public event EnterSleepHandler EnterSleep;

        public event ExitSleepHandler ExitSleep;

        public event PowerStateChangedHandler PowerStateChanged;

        #endregion Events

        #region Properties

        public PowerState CurrentPowerState => BatteryEngine.CurrentPowerState;

        #endregion Properties

        #region Constructor

        public SystemEventsService()
        {
            // SystemEvents is static, so this subscription keeps the instance reachable until
            // Dispose removes it.
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
        }

        #endregion Constructor

        #region Methods

        public Task EnterSleepAsync()
        {
            // With no subscriber, an already completed task is returned. With several subscribers,
            // a multicast delegate yields only the last handler's Task.
            return EnterSleep?.Invoke() ?? Task.CompletedTask;
        }

        public Task ExitSleepAsync()
        {
            return ExitSleep?.Invoke() ?? Task.CompletedTask;
        }

        public void SetPowerState(PowerState powerState)
        {
            PowerStateChanged?.Invoke(powerState);
        }

        #region IDisposable

        public void Dispose()
        {
            SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
        }

        #endregion IDisposable

        #endregion Methods

        #region Event Handlers

        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // The event arguments are ignored. Every mode change, including suspend and resume,
            // re-reads BatteryEngine's current state and raises PowerStateChanged with it.
            SetPowerState(CurrentPowerState);
        }

        #endregion Event Handlers
    }
}
