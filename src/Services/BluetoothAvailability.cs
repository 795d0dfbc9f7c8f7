namespace ZenbeTro.Services;

/// <summary>
/// Why Bluetooth is usable — or isn't — on this machine. <see cref="Unknown"/> is the answer before
/// anyone has looked.
/// </summary>
internal enum BluetoothAvailability
{
    /// <summary>
    /// Being first makes Unknown the value 0, so an unset field reads as Unknown.
    /// </summary>
    Unknown,
    Ready,
    PermissionDenied,
    Off,
    Unsupported
}
