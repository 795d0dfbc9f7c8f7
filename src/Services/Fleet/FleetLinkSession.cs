/*
 * Tracks this PC's Fleet link and guards asynchronous work with an integer generation. Loading,
 * pairing and detaching increase the generation when they change the link. Each operation captures
 * the generation before awaiting and discards or rejects its result if the number has moved.
 * Summary requests are throttled by TryBeginSummary, and the caller hands its captured generation
 * to CompleteSummary and EndSummary. Charge-event uploads receive a callback that reports whether
 * their generation is still current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZenbeTro.Services.History;

namespace ZenbeTro.Services.Fleet;

/// <summary>Single-threaded view-model for Fleet enrollment. Work started under one
/// generation is stale once the generation changes.</summary>
internal sealed class FleetLinkSession : IDisposable
{
    internal const string DashboardLinkChangedMessage =
        "The Fleet link changed. Try again to open the current dashboard.";

    internal static readonly TimeSpan SummaryMinimumInterval = TimeSpan.FromSeconds(60);

    private readonly FleetClient client;
    private readonly ChargeEventUploader chargeEvents;
    private FleetLink link;
    /// <summary>
    /// Every captured value is compared against this counter to detect work started under a link
    /// that has since been replaced or cleared.
    /// </summary>
    private volatile int generation;
    private bool statusInFlight;
    private bool pairing;
    private FleetSummaryCounts summary;
    private bool summaryInFlight;
    private DateTime summaryRequestedAt = DateTime.MinValue;

    internal FleetLinkSession(FleetClient client, ChargeEventStore? history = null)
    {
        this.client = client;
        // The history factory falls back to the shared store when none was given. Each batch is
        // converted with ChargeEventUpload.Wire before it is sent.
        chargeEvents = new(
            () => history ?? ChargeEventStore.Shared,
            (target, batch, cancellation) =>
                client.ChargeEvents(
                    target, batch.Select(ChargeEventUpload.Wire).ToList(), cancellation),
            null);
    }

    internal FleetLink Link => link;
    internal bool IsLinked => link is not null;
    internal int Generation => generation;
    internal bool StatusInFlight => statusInFlight;
    internal FleetSummaryCounts Summary => summary;

    internal bool IsCurrent(int captured) => captured == generation;

    /// <summary>
    /// If a pair or detach changed the generation during the load, the restored link is discarded.
    /// Otherwise it is adopted, even when it is null, and the generation moves on.
    /// </summary>
    internal async Task<bool> LoadAsync()
    {
        int captured = generation;
        FleetLink restored = await client.LoadLink();
        if (captured != generation)
        {
            return false;
        }
        generation++;
        link = restored;
        return true;
    }

    /// <summary>
    /// Returns false without a request when a link exists and replace is false. The generation is
    /// checked after the request and again after the save. If it changed after the save, the stored
    /// credential is forgotten. On success the status and summary state is reset for the new link.
    /// </summary>
    internal async Task<bool> PairAsync(
        string code, CancellationToken cancellation, Uri api = null,
        bool replace = false)
    {
        if (pairing)
        {
            throw new FleetException("Fleet is still finishing a pairing. Try again in a moment.", false);
        }
        if (link is not null && !replace)
        {
            return false;
        }
        // The flag is set only after the early exits, and the finally block clears it on every
        // path after this point.
        pairing = true;
        int captured = generation;
        try
        {
            FleetLink paired = await client.RequestPairing(code, cancellation, api);
            if (captured != generation)
            {
                return false;
            }
            await client.SaveLink(paired);
            if (captured != generation)
            {
                // A credential that lost its session is not accepted even though the
                // website accepted its enrollment. Forget it and treat the local state
                // as the winner.
                client.ForgetLink();
                return false;
            }
            generation++;
            link = paired;
            summary = null;
            summaryInFlight = false;
            summaryRequestedAt = DateTime.MinValue;
            statusInFlight = false;
            return true;
        }
        finally
        {
            pairing = false;
        }
    }

    /// <summary>
    /// statusInFlight is cleared only if the generation is unchanged. A pair or detach in the
    /// meantime has already reset the flag for the new link.
    /// </summary>
    internal async Task<System.Text.Json.JsonElement> StatusAsync(
        Dictionary<string, object> body, CancellationToken cancellation)
    {
        FleetLink current = link ?? throw new FleetException("This PC is not linked to Fleet.", false);
        int captured = generation;
        statusInFlight = true;
        try
        {
            return await client.Status(current, body, cancellation);
        }
        finally
        {
            if (captured == generation)
            {
                statusInFlight = false;
            }
        }
    }

    internal Task<int> UploadChargeEventsAsync(CancellationToken cancellation)
    {
        FleetLink current = link;
        // With no link, this returns zero without calling the uploader.
        if (current is null) return Task.FromResult(0);
        int captured = generation;
        return chargeEvents.UploadAsync(current, () => IsCurrent(captured), cancellation);
    }

    /// <summary>
    /// A token that arrives after the link changed is refused, and a FleetException thrown after a
    /// change is replaced with the link-changed message. Errors raised while the link is still
    /// current propagate unchanged.
    /// </summary>
    internal async Task<string> CreateDashboardSessionAsync(CancellationToken cancellation)
    {
        FleetLink current = link ?? throw new FleetException("This PC is not linked to Fleet.", false);
        int captured = generation;
        try
        {
            string token = await client.CreateDashboardSession(current, cancellation);
            if (!IsCurrent(captured))
            {
                throw new FleetException(DashboardLinkChangedMessage, false);
            }
            return token;
        }
        catch (FleetException) when (!IsCurrent(captured))
        {
            throw new FleetException(DashboardLinkChangedMessage, false);
        }
    }

    /// <summary>
    /// Example: with the last request at 12:00:00, an unforced call at 12:00:30 returns false,
    /// while one at 12:01:00 returns true, because 60 seconds is not less than the interval.
    /// </summary>
    internal bool TryBeginSummary(bool force)
    {
        if (link is null || summaryInFlight
            || !force && DateTime.UtcNow - summaryRequestedAt < SummaryMinimumInterval)
        {
            return false;
        }
        summaryInFlight = true;
        // The time is recorded at the start, so a failed request still counts toward the interval.
        summaryRequestedAt = DateTime.UtcNow;
        return true;
    }

    internal async Task<FleetSummaryCounts> DeviceSummaryAsync(CancellationToken cancellation)
    {
        FleetLink current = link ?? throw new FleetException("This PC is not linked to Fleet.", false);
        // No generation check happens here. The caller passes its captured generation to
        // CompleteSummary.
        return await client.DeviceSummary(current, cancellation);
    }

    internal bool CompleteSummary(int captured, FleetSummaryCounts counts)
    {
        if (captured != generation)
        {
            return false;
        }
        summary = counts;
        return true;
    }

    internal void EndSummary(int captured)
    {
        if (captured == generation)
        {
            summaryInFlight = false;
        }
    }

    /// <summary>Invalidate synchronously and forget the credential. If the local state
    /// cannot be cleared, the session stays invalidated and the next Unlink click can
    /// retry.</summary>
    internal bool Detach()
    {
        // The generation is increased first, so in-flight work sees itself as stale even if
        // forgetting the credential fails below.
        generation++;
        link = null;
        statusInFlight = false;
        summary = null;
        summaryInFlight = false;
        summaryRequestedAt = DateTime.MinValue;
        try
        {
            client.ForgetLink();
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become false. Any other exception propagates.
            return false;
        }
    }

    public void Dispose() => client.Dispose();
}
