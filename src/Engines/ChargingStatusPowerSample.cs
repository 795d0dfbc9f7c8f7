/*
 * Keeps the latest power reading for one device address and link generation, and decides whether
 * it is material using hysteresis. The reading is returned only while that same link is still
 * connected and the reading is inside the heartbeat window.
 */
using System;

namespace ZenbeTro.Engines;

/// <summary>The latest trusted power figure and whether it counts as material.</summary>
readonly record struct ChargingStatusPowerSample(
    ulong Address,
    long Generation,
    DateTime ArrivedUtc,
    double Watts,
    bool Material)
{
    /// <summary>Commit one valid still-live value and evaluate its independent threshold.</summary>
    internal static ChargingStatusPowerSample? Observe(
        ChargingStatusPowerSample? previous,
        ulong address,
        long generation,
        DateTime arrivedUtc,
        double watts,
        int heartbeatSeconds = BleHeartbeatPolicy.DefaultSeconds)
    {
        // Readings that are non-finite, negative or above the recorder maximum are dropped, and
        // the previous sample (possibly null) is kept unchanged.
        if (!double.IsFinite(watts) || watts < 0 || watts > ChargingProfileRecorder.MaxWatts)
            return previous;
        bool extendMaterial = false;
        if (previous is { Address: var previousAddress, Generation: var previousGeneration } previousSample
            && previousAddress == address && previousGeneration == generation)
        {
            // Late/equal timestamps cannot replace the newer value.
            if (arrivedUtc <= previousSample.ArrivedUtc)
                return previous;
            extendMaterial = previousSample.Material
                && arrivedUtc - previousSample.ArrivedUtc
                    < BleHeartbeatPolicy.PowerReadingWindow(heartbeatSeconds);
        }
        // A new sample is material at 5 W or more, or at 3 W or more when it follows a material
        // sample on the same link within the window; e.g. 4 W after a material 6 W stays material,
        // but 4 W on a fresh link does not.
        return new ChargingStatusPowerSample(address, generation, arrivedUtc, watts,
            watts >= (extendMaterial ? 3 : 5));
    }

    internal double? GetMaterialWatts(PowerModeLinkState live, DateTime nowUtc,
        int heartbeatSeconds = BleHeartbeatPolicy.DefaultSeconds)
        => Material ? GetFreshWatts(live, nowUtc, heartbeatSeconds) : null;

    internal double? GetFreshWatts(PowerModeLinkState live, DateTime nowUtc,
        int heartbeatSeconds = BleHeartbeatPolicy.DefaultSeconds)
    {
        var elapsed = nowUtc - ArrivedUtc;
        // A reading stamped after nowUtc, or one from another address or generation, counts as
        // stale.
        return live.Connected && Address == live.Address && Generation == live.Link
            && elapsed >= TimeSpan.Zero
            && elapsed < BleHeartbeatPolicy.PowerReadingWindow(heartbeatSeconds)
            ? Watts : null;
    }
}
