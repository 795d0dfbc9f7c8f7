using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZenbeTro.Engines.ManualSwitch;

/// <summary>
/// Time budgets for manual switch commands.
/// </summary>
internal static class ManualSwitchTiming
{
    // Overall budget from dispatch to write confirmation.
    internal static readonly TimeSpan WriteWindow = TimeSpan.FromSeconds(5);

    // Budget for the device's reply.
    internal static readonly TimeSpan ReplyWindow = TimeSpan.FromSeconds(3);
}

/// <summary>
/// A user action's state across the claim race and the write outcome.
/// The link's write loop attempts <see cref="TryClaim"/> immediately
/// before delivery; a resolver may <see cref="Abandon"/> instead. Exactly
/// one side wins, so no path can observe an action as both rejected and
/// possibly delivered.
/// </summary>
internal sealed class ManualSwitchCommand
{
    private const int Pending = 0, Transmitting = 1, Abandoned = 2;

    private int state;
    private readonly TaskCompletionSource<bool> outcome =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ManualSwitchCommand(string text) => Text = text;

    public string Text { get; }

    internal bool Claimed => Volatile.Read(ref state) == Transmitting;

    /// <summary>
    /// Immediate pre-transmission claim. The caller supplies the link's
    /// current-ness test; the first successful claim wins. <paramref
    /// name="onClaimed"/> runs after the claim succeeds and before this
    /// method returns.
    /// </summary>
    /// <returns>True exactly when the caller now owns transmission.</returns>
    internal bool TryClaim(Func<bool> linkStillCurrent, Action? onClaimed = null)
    {
        // The cheap read rejects resolved commands before the currency test; the compare-exchange
        // below is the actual decision.
        if (Volatile.Read(ref state) != Pending)
            return false; // already resolved (timed out / failed)
        if (!linkStillCurrent())
        {
            // The link is no longer current: refuse transmission.
            _ = Abandon();
            return false;
        }
        // A concurrent Abandon between the check and here wins, so transmission is refused.
        if (Interlocked.CompareExchange(ref state, Transmitting, Pending) != Pending)
            return false;
        // Runs only for the claim winner and before TryClaim returns, so the write loop sees its
        // effects before sending.
        onClaimed?.Invoke();
        return true;
    }

    /// <summary>
    /// Resolver win for the unclaimed side: exactly one of this and
    /// <see cref="TryClaim"/> wins. False means the other side owns
    /// transmission and will report its result through
    /// <see cref="ReportOutcome"/>.
    /// </summary>
    internal bool Abandon() =>
        Interlocked.CompareExchange(ref state, Abandoned, Pending) == Pending;

    /// <summary>
    /// The claimant's write outcome.
    /// </summary>
    internal void ReportOutcome(bool written) => outcome.TrySetResult(written);

    /// <summary>
    /// Waits for the write outcome. On timeout or cancellation the result is
    /// NotWritten only when <see cref="Abandon"/> wins, otherwise Unknown.
    /// </summary>
    internal async Task<ManualWriteResult> AwaitAsync(
        TimeSpan window, CancellationToken cancellation)
    {
        try
        {
            bool written = await outcome.Task.WaitAsync(window, cancellation);
            // A false outcome is NotWritten only if never claimed; once claimed, failure of
            // delivery cannot be proven.
            return written ? ManualWriteResult.Written : Resolve();
        }
        catch (TimeoutException)
        {
            return Expired();
        }
        catch (OperationCanceledException)
        {
            return Expired();
        }
    }

    private ManualWriteResult Resolve() =>
        Claimed ? ManualWriteResult.Unknown : ManualWriteResult.NotWritten;

    private ManualWriteResult Expired() =>
        Abandon() ? ManualWriteResult.NotWritten : ManualWriteResult.Unknown;
}

/// <summary>
/// Binds one write to one claim ticket and timeout clock.
/// </summary>
internal static class BoundWriteAwaiter
{
    public static async Task<ManualWriteResult> SendAsync(
        string text,
        BoundSend send,
        Func<bool> mayWrite,
        TimeSpan window,
        CancellationToken cancellation,
        Action<Exception>? onSendFault = null)
    {
        var ticket = new ManualSwitchCommand(text);

        Task? pending;
        try
        {
            pending = send(
                text,
                () => ticket.TryClaim(mayWrite),
                ticket.ReportOutcome);
        }
        catch (Exception failure)
        {
            onSendFault?.Invoke(failure);
            // If the ticket was already claimed the bytes may have been sent,
            // so the outcome is still awaited.
            if (ticket.Abandon())
                return ManualWriteResult.NotWritten;
            // A null pending task skips fault reporting; the awaited outcome then comes from
            // ReportOutcome or the timeout.
            pending = null;
        }
        if (pending != null && onSendFault != null)
        {
            _ = pending.ContinueWith(
                t => onSendFault(t.Exception?.GetBaseException()),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        return await ticket.AwaitAsync(window, cancellation);
    }
}
