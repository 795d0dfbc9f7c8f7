using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZenbeTro.Services.Firmware;

/// <summary>
/// How the programmer reaches a part.
/// </summary>
public interface IOtaTransport
{
    /// <summary>
    /// Connects to the part at that address and reads its services.
    /// </summary>
    Task<IOtaConnection> ConnectAsync(ulong address, TimeSpan timeout, CancellationToken ct);
}
