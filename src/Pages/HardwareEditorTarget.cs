using ZenbeTro.Engines;

namespace ZenbeTro.Pages;

// Identifies the connection an action was started for; it stays current only
// while the epoch matches and the link may still transmit.
internal readonly struct HardwareEditorTarget
{
    public int ConnectionEpoch { get; }
    public long LinkGeneration { get; }

    public HardwareEditorTarget(int connectionEpoch, long linkGeneration)
    {
        ConnectionEpoch = connectionEpoch;
        LinkGeneration = linkGeneration;
    }

    /// <summary>
    /// Both checks must pass: a reconnect changes the epoch, and the link generation must still
    /// allow transmitting.
    /// </summary>
    public bool IsCurrent(int currentEpoch, long currentLink, bool connected)
        => currentEpoch == ConnectionEpoch
           && DeviceConnectionPolicy.MayTransmit(LinkGeneration, currentLink, connected);
}
