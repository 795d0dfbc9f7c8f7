/*
 * A one-shot signal: Fire completes it and repeat calls do nothing. WaitAsync reports whether it
 * fired before the timeout, even when it fired before the wait began.
 */
namespace ZenbeTro.Services.Firmware
{
    /// <summary>A milestone that has already happened still completes the wait that starts late.</summary>
    public sealed class OtaLatch
    {
        private readonly TaskCompletionSource<bool> tcs
            = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public bool IsFired => tcs.Task.IsCompleted;
        public void Fire() => tcs.TrySetResult(true);

        public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct)
        {
            if (tcs.Task.IsCompleted) return true;
            // Negative timeouts are clamped to zero, and cancelling ct ends the delay early so the
            // next line can throw instead of returning false.
            var t = await Task.WhenAny(tcs.Task, Task.Delay(timeout < TimeSpan.Zero ? TimeSpan.Zero : timeout, ct))
                .ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            return ReferenceEquals(t, tcs.Task);
        }
    }
}
