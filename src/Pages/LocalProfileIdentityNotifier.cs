using System;
using System.Windows.Threading;
using ZenbeTro.Helpers;
using ZenbeTro.Settings;

namespace ZenbeTro.Pages;

/// <summary>
/// Carries the notice that the local profile identity changed across the thread boundary
/// to the pages that render it, so the identity line refreshes immediately.
/// Carries only the fact that local identity data changed, no identity values.
/// </summary>
internal static class LocalProfileIdentityNotifier
{
    // A single latch coalesces requests while one delivery is still pending.
    private static readonly LocalProfileIdentitySignal Signal = new LocalProfileIdentitySignal();

    /// <summary>
    /// Raised only on the dispatcher thread given to Notify.
    /// </summary>
    public static event Action? IdentityChanged;

    public static void Notify(Dispatcher dispatcher)
    {
        // A missing or shutting-down dispatcher drops the notice without setting the latch.
        if (dispatcher == null || dispatcher.HasShutdownStarted)
            return;
        // If the latch is already set, the pending delivery also covers this change, since the
        // notice carries no values.
        if (!Signal.TryRequest())
            return;

        try
        {
            // BeginInvoke (async) — never Invoke.
            dispatcher.BeginInvoke(new Action(static () =>
            {
                // Consume FIRST: clear the latch before delivering so any notification
                // raised by a handler re-requests a fresh wakeup that is delivered in
                // order after this one (never dropped).
                Signal.Consume();

                // Read the event once, so subscriptions changed during delivery do not alter this
                // pass.
                var handler = IdentityChanged;
                if (handler == null)
                    return;

                // Each handler runs in its own try, so one failing refresh does not stop the
                // handlers after it.
                foreach (var d in handler.GetInvocationList())
                {
                    try
                    {
                        ((Action)d).Invoke();
                    }
                    catch (Exception ex)
                    {
                        // A refresh failure must never propagate.
                        LoggingHelper.Log(
                            $"Local profile identity handler failed: {ex.Message}",
                            nameof(LocalProfileIdentityNotifier));
                    }
                }
            }));
        }
        catch (Exception ex)
        {
            Signal.Consume();   // nothing will deliver; reopen the latch for the next request
            // Dispatching can throw if shutdown races the call; never let it propagate.
            LoggingHelper.Log(
                $"Local profile identity notice not delivered: {ex.Message}",
                nameof(LocalProfileIdentityNotifier));
        }
    }
}
