using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZenbeTro.Services.Firmware;

/// <summary>
/// A live link to a target, seen by service and characteristic. Release it when done.
/// </summary>
public interface IOtaConnection : IDisposable
{
    string Name { get; }

    /// <summary>True when the part offers a service with this UUID.</summary>
    bool HasService(Guid uuid);

    /// <summary>True when the part offers a characteristic with this UUID.</summary>
    bool HasCharacteristic(Guid uuid);

    /// <summary>
    /// Notifications reach NextNotificationAsync only after this, so call it before the write that
    /// provokes a reply.
    /// </summary>
    Task EnableNotificationsAsync(Guid characteristic, TimeSpan timeout, CancellationToken ct);
    /// <summary>
    /// With withResponse false, the target sends no acknowledgement, so a failed write there may go
    /// unseen.
    /// </summary>
    Task WriteAsync(Guid characteristic, byte[] value, bool withResponse, TimeSpan timeout, CancellationToken ct);

    /// <summary>
    /// The next indication or notification from any characteristic, whichever arrives first.
    /// </summary>
    Task<OtaNotification> NextNotificationAsync(TimeSpan timeout, CancellationToken ct);

    /// <summary>
    /// Whether the target has gone.
    /// </summary>
    bool IsDisconnected { get; }

    /// <summary>
    /// True when the target disconnected within the timeout, false when it did not.
    /// </summary>
    Task<bool> AwaitDisconnectAsync(TimeSpan timeout, CancellationToken ct);

    /// <summary>Asks for a shorter connection interval.</summary>
    void RequestFastConnection();
}
