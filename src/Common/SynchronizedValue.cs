using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZenbeTro.Common
{
    /// <summary>
    /// Thread-safe wrapper for a value using SemaphoreSlim. Useful for sharing
    /// bool/int/string state between UI and background threads without blocking them.
    /// </summary>
    public class SynchronizedValue<T> : IDisposable
    {
        private T value;
        private readonly SemaphoreSlim semaphore = new(1, 1);

        /// <summary>
        /// Calling Get or Set after Dispose throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            semaphore.Dispose();
        }

        public async Task<T> GetAsync()
        {
            // The semaphore allows one holder at a time; WaitAsync queues callers without blocking
            // a thread.
            await semaphore.WaitAsync();
            try
            {
                return value;
            }
            finally
            {
                // Release in finally keeps the semaphore usable even if the awaiting caller is
                // cancelled after entry.
                semaphore.Release();
            }
        }

        public async Task SetAsync(T value)
        {
            await semaphore.WaitAsync();
            try
            {
                this.value = value;
            }
            finally
            {
                semaphore.Release();
            }
        }
    }
}
