using ZenbeTro.Services.History;

namespace ZenbeTro.Services.Fleet;

// Sends locally stored charge events to the server, one page at a time.
internal sealed class ChargeEventUploader
{
    internal static readonly TimeSpan NotFoundBackoff = TimeSpan.FromHours(6);
    internal static readonly TimeSpan FailureBackoff = TimeSpan.FromMinutes(5);

    private readonly Func<ChargeEventStore> store;
    private readonly ChargeEventSender send;
    private readonly Func<DateTimeOffset> clock;
    private bool inFlight;
    private DateTimeOffset notBefore = DateTimeOffset.MinValue;

    internal ChargeEventUploader(Func<ChargeEventStore> store, ChargeEventSender send,
        Func<DateTimeOffset>? clock = null)
    {
        this.store = store;
        this.send = send;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    internal DateTimeOffset NotBefore => notBefore;

    // Drains the store one page at a time, advancing the watermark after each acknowledged page.
    // Any failure backs off and stops.
    internal async Task<int> UploadAsync(FleetLink link, Func<bool> stillCurrent,
        CancellationToken cancellation)
    {
        // One upload at a time, and none before the backoff ends. Overlapping calls return 0
        // without sending.
        if (link is null || inFlight || clock() < notBefore) return 0;
        inFlight = true;
        var sent = 0;
        try
        {
            var history = store();
            while (!cancellation.IsCancellationRequested)
            {
                var pending = ChargeEventUpload.Pending(
                    history.Events, history.UploadedThrough(link.DeviceId), clock());
                if (pending.Count == 0) break;
                int status;
                try { status = await send(link, pending, cancellation); }
                catch (Exception) { status = -1; }
                if (cancellation.IsCancellationRequested) break;
                if (status is < 200 or >= 300)
                {
                    // A 404 waits six hours. Every other non-2xx status waits five minutes.
                    notBefore = clock() + (status == 404 ? NotFoundBackoff : FailureBackoff);
                    break;
                }
                if (!stillCurrent()) break; // link changed mid-flight: this page may not acknowledge
                // Moving the watermark to the last event's date marks the whole page as done.
                history.SetUploadedThrough(link.DeviceId, pending[^1].Date);
                sent += pending.Count;
                // A page under MaxBatch is taken as the last one. This relies on Pending returning at
                // most MaxBatch events.
                if (pending.Count < ChargeEventUpload.MaxBatch) break;
            }
        }
        catch (Exception)
        {
            notBefore = clock() + FailureBackoff;
        }
        finally
        {
            inFlight = false;
        }
        return sent;
    }
}
