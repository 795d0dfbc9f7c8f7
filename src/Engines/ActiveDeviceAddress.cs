namespace ZenbeTro.Engines;

/// <summary>
/// The device currently "in hand", as a pure function of connection state.
/// </summary>
public static class ActiveDeviceAddress
{
    /// <summary>
    /// Resolves the active device's MAC address: 0 when there's nothing to
    /// trust (not connected, or mid-disconnect) rather than lingering on a
    /// previous link's address; otherwise the address the BLE link layer
    /// identifies itself by.
    /// </summary>
    public static ulong Resolve(bool bleConnected, bool disconnecting, ulong linkedAddress)
        => !bleConnected || disconnecting ? 0UL : linkedAddress;

    /// <summary>
    /// True when `owner` is a real address (non-zero) and matches the active device.
    /// </summary>
    public static bool IsSameDevice(ulong owner, ulong active)
        => owner != 0UL && owner == active;
}
