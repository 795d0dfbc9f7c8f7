using ZenbeTro.Models;
using System;
using System.Threading.Tasks;

namespace ZenbeTro.Services;

/// <summary>
/// Routes charging progress and scanner status messages to every subscriber.
/// </summary>
public interface IDeviceScannerStatusHandler
{
    event EventHandler<StatusMessageArgs<string>>? DeviceScannerStatusMessageChanged;

    event EventHandler<StatusMessageArgs<string>>? ChargingStatusChanged;

    event EventHandler<StatusMessageArgs<string>>? DeviceRemovalRequested;

    void SetScannerStatusMessage(string statusMessage);

    void SetChargingStatusMessage(string statusMessage);

    void RequestDeviceRemoval(string deviceAddress);

    /// <summary>
    /// The last charging status message set.
    /// </summary>
    string GetCurrentChargingStatus();
}

/// <summary>
/// Returning Task lets the raiser await each subscriber's sleep work, which a void handler would
/// not allow.
/// </summary>
public delegate Task EnterSleepHandler();

/// <summary>
/// Same Task contract, for waking.
/// </summary>
public delegate Task ExitSleepHandler();
