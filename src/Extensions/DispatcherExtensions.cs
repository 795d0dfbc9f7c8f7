using System.Windows.Threading;

namespace ZenbeTro.Extensions
{
    public static class DispatcherExtensions
    {
        /// <summary>
        /// Callers may outlive the window, so a missing or dead dispatcher flattens to the
        /// failure value instead of throwing.
        /// </summary>
        public static bool SafeInvoke(this Dispatcher dispatcher, Action action)
        {
            // Null dispatcher or action reports false rather than throwing.
            if (dispatcher == null || action == null)
            {
                return false;
            }
            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return false;
            }
            try
            {
                // Invoke blocks until the action finishes on the dispatcher thread; exceptions
                // other than cancellation propagate.
                dispatcher.Invoke(action);
                return true;
            }
            catch (OperationCanceledException)
            {
                // The dispatcher began shutdown between the check and the invoke, which is
                // the same dead-end the pre-checks reject up front.
                return false;
            }
        }

        public static async Task SafeInvokeAsync(this Dispatcher dispatcher, Func<Task> action)
        {
            if (dispatcher == null || action == null)
            {
                // Returns without running the action, so callers must supply their own fallback
                // result.
                return;
            }
            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return;
            }
            try
            {
                // Invoke returns the action's Task, and awaiting it waits for the whole async
                // body, not just its first synchronous part.
                await dispatcher.Invoke(action);
            }
            catch (OperationCanceledException)
            {
                // Shutdown raced the dispatch; there is nothing left to route the answer to.
            }
        }
    }
}
