using ZenbeTro.Engines;
using ZenbeTro.Models;

namespace ZenbeTro.Services;

/// <summary>
/// Fans charger readings out to everything displaying charge state.
/// </summary>
public interface IEnergyService
{
    event ValuesChangedHandler? ValuesChanged;

    void UpdateValues(double amps, double volts, ChargingProfileRecorder.BleSession session);
}

/// <summary>
/// Raised directly, this multicast delegate calls subscribers in turn, and one that throws stops
/// the rest.
/// </summary>
public delegate void ValuesChangedHandler(double watts, double amps, double volts, StatusMessageArgs<(double Watts, double Amps, double Volts)> messageArgs);
