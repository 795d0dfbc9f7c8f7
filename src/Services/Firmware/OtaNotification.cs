namespace ZenbeTro.Services.Firmware
{
    /// <summary>One notification from the Sysanix.</summary>
    public readonly record struct OtaNotification(Guid Characteristic, byte[] Value);
}
