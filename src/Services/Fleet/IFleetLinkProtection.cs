namespace ZenbeTro.Services.Fleet;

/// <summary>
/// Host-machine protection of fleet's write key.
/// </summary>
internal interface IFleetLinkProtection
{
    /// <summary>
    /// Encrypts the key for storage.
    /// </summary>
    Task<byte[]> ProtectAsync(byte[] clear);

    /// <summary>Reverses <see cref="ProtectAsync"/>.</summary>
    Task<byte[]> UnprotectAsync(byte[] protectedBytes);
}
