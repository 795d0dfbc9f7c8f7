namespace ZenbeTro.Extensions
{
    /// <summary>
    /// Bounds an awaited operation by a timeout in milliseconds; on timeout the caller's token
    /// source is cancelled rather than the task being abandoned silently.
    /// </summary>
    public static class TaskExtensions
    {
        public static async Task RunWithTimeout(this Task task, CancellationTokenSource? cancellationTokenSource, int timeout)
        {
            using var delayCts = new CancellationTokenSource();
            var completed = await Task.WhenAny(task, Task.Delay(timeout, delayCts.Token));

            if (completed == task)
            {
                try
                {
                    // The operation finished before the timeout — cancel the delay so its
                    // pending timer is disposed instead of lingering for the full `timeout`.
                    delayCts.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // Token source already disposed; nothing to cancel.
                }
                await task;
            }
            else
            {
                // Timed out first: cancel the still-pending operation.
                try { cancellationTokenSource?.Cancel(); }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Returns default, not an exception, when the timeout wins, so callers cannot tell a
        /// timeout from a genuine default result.
        /// </summary>
        public static async Task<T> RunWithTimeout<T>(this Task<T> task, CancellationTokenSource? cancellationTokenSource, int timeout)
        {
            using var delayCts = new CancellationTokenSource();
            var completed = await Task.WhenAny(task, Task.Delay(timeout, delayCts.Token));

            if (completed == task)
            {
                try
                {
                    delayCts.Cancel();
                    // Awaiting here rethrows any fault or cancellation from the operation itself;
                    // only ObjectDisposedException is swallowed.
                    return await task;
                }
                catch (ObjectDisposedException)
                {
                    // Token source already disposed; nothing to cancel.
                }
                return default!;
            }

            try { cancellationTokenSource?.Cancel(); }
            catch (ObjectDisposedException) { }
            return default!;
        }
    }
}
