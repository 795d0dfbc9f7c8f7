using System;
using System.Threading.Tasks;

namespace ZenbeTro.Services;

/// <summary>
/// Owns sleep/wake handling and tracks the current power state.
/// </summary>
public interface ISystemEventsService : IDisposable
{
    /// <summary>
    /// Invoked directly, this multicast event yields only the last subscriber's Task; awaiting
    /// every handler needs GetInvocationList.
    /// </summary>
    event EnterSleepHandler? EnterSleep;

    event ExitSleepHandler? ExitSleep;

    event PowerStateChangedHandler? PowerStateChanged;

    PowerState CurrentPowerState { get; }

    Task EnterSleepAsync();

    Task ExitSleepAsync();

    void SetPowerState(PowerState powerState);
}

public delegate void PowerStateChangedHandler(PowerState powerState);
