namespace ZenbeTro.Services.Firmware;

using System;
using System.Threading;
using System.Threading.Tasks;

public sealed partial class SysanixDfuUpdater
{
    /// <summary>
    /// How many times the first connection is tried before the update gives up.
    /// </summary>
    private const int ConnectAttempts = 3;

    /// <summary>
    /// Opens the first connection of an inspect or update, retrying a failed connect after
    /// <see cref="Timing.ReconnectPause"/>.
    /// </summary>
    private async Task<IOtaConnection> ConnectWithRetryAsync(ulong address, CancellationToken ct)
    {
        Exception? last = null;
        for (var attempt = 1; attempt <= ConnectAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            if (attempt > 1)
            {
                await Task.Delay(this.timing.ReconnectPause, ct);
            }

            try
            {
                return await this.transport.ConnectAsync(address, this.timing.Connect, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's cancellation stops the retries.
                throw;
            }
            catch (Exception ex)
            {
                last = ex;
                log($"connect attempt {attempt} failed: {ex.Message}");
            }
        }

        throw new OadException(OadErrorKind.NotConnected, "could not connect" + (last != null ? ": " + last.Message : ""));
    }
}
