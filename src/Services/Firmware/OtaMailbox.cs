/*
 * Queues values for one reader on an unbounded channel: producers Push without waiting, and the
 * consumer takes each value with NextAsync under its own timeout. Close records the first error
 * and completes the writer. Values already queued are still read, and the error is thrown only
 * after the queue drains.
 */
using System.Threading.Channels;

namespace ZenbeTro.Services.Firmware
{
    /// <summary>What came back from the Sysanix, handed to one reader at a time.</summary>
    public sealed class OtaMailbox<T>
    {
        private readonly Channel<T> channel = Channel.CreateUnbounded<T>(
            new UnboundedChannelOptions { SingleReader = true });
        private OadException? closedError;

        /// <summary>
        /// After Close, TryWrite fails and the value is dropped without notice.
        /// </summary>
        public void Push(T value) => channel.Writer.TryWrite(value);

        /// <summary>Latched, never overwritten.</summary>
        public void Close(OadException error)
        {
            closedError ??= error;
            channel.Writer.TryComplete();
        }

        /// <summary>
        /// True as soon as Close runs, even while queued values are still waiting to be read.
        /// </summary>
        public bool IsClosed => closedError != null;

        public async Task<T> NextAsync(TimeSpan timeout, CancellationToken ct)
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(timeout < TimeSpan.Zero ? TimeSpan.Zero : timeout);
            try
            {
                return await channel.Reader.ReadAsync(limit.Token).ConfigureAwait(false);
            }
            catch (ChannelClosedException)
            {
                throw closedError ?? OadException.Disconnected("closed");
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Reached only when the timeout cancelled and the caller did not; for example, a
                // timeout of 1500 ms gives "no event within 1500 ms".
                throw OadException.Timeout($"no event within {(int)timeout.TotalMilliseconds} ms");
            }
        }
    }
}
