/*
 * Lets one task at a time make the first charging decision, and only after an address has been
 * hydrated and the engine has started. TryBegin claims the single in-flight slot for the hydrated
 * address, and Complete releases it. Callers that arrive during a run are recorded, so Complete
 * can ask for one more run when nothing was decided. One lock guards all state.
 */
namespace ZenbeTro.Engines
{
    /// <summary>
    /// Serializes the single engine task which samples and commits the first
    /// attachment-specific charging decision.
    /// </summary>
    public sealed class ControlEngineInitialDecisionGate
    {
        private readonly object sync = new();
        private bool hydrated;
        private ulong hydratedAddress;
        private bool started;
        private bool disposed;
        private bool decided;
        private bool inFlight;
        /// <summary>
        /// Set when TryBegin is called during a run; cleared when a new run begins.
        /// </summary>
        private bool readingDuringFlight;

        public bool PolicyOpen
        {
            get
            {
                lock (sync)
                    return !disposed && hydrated && started;
            }
        }

        public void MarkHydrated(ulong address)
        {
            lock (sync)
            {
                // A zero address is ignored, so the gate stays unhydrated. A later call can
                // replace the hydrated address.
                if (disposed || address == 0)
                    return;
                hydrated = true;
                hydratedAddress = address;
            }
        }

        public void MarkStarted()
        {
            lock (sync)
            {
                if (!disposed)
                    started = true;
            }
        }

        public InitialDecisionVerdict TryBegin(ulong confirmedAddress)
        {
            lock (sync)
            {
                if (disposed)
                    return InitialDecisionVerdict.Disposed;
                if (!hydrated)
                    return InitialDecisionVerdict.NotHydrated;
                if (!started)
                    return InitialDecisionVerdict.NotStarted;
                if (decided)
                    return InitialDecisionVerdict.Decided;
                // This is checked before the address, so a concurrent caller is recorded as
                // pending whatever address it passes.
                if (inFlight)
                {
                    readingDuringFlight = true;
                    return InitialDecisionVerdict.InFlight;
                }
                if (confirmedAddress == 0)
                    return InitialDecisionVerdict.NoLink;
                if (confirmedAddress != hydratedAddress)
                    return InitialDecisionVerdict.WrongDevice;

                inFlight = true;
                readingDuringFlight = false;
                return InitialDecisionVerdict.Begin;
            }
        }

        public bool Complete(bool decisionMade)
        {
            lock (sync)
            {
                inFlight = false;
                if (decisionMade)
                    decided = true;

                // E.g. a run that ends without a decision while another caller received InFlight
                // returns true; a disposed gate never asks for a rerun.
                bool rerun = readingDuringFlight && !decided && !disposed;
                readingDuringFlight = false;
                return rerun;
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                disposed = true;
                readingDuringFlight = false;
            }
        }
    }
}
