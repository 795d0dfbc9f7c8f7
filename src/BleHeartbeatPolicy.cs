using System;
using ZenbeTro.Engines;

namespace ZenbeTro
{
    /// <summary>
    /// Pure policy rules for the BLE heartbeat: startup preset, persisted-value
    /// resolution for the periodic callback, and the STAT response deadline.
    /// </summary>
    public static class BleHeartbeatPolicy
    {
        /// <summary>
        /// This default is used for any stored value below MinSeconds. For example, 0 resolves to
        /// 3, 90 resolves to 60, and 5 stays 5.
        /// </summary>
        public const int DefaultSeconds = 3;

        public const int MinSeconds = 1;
        public const int MaxSeconds = 60;

        /// <summary>
        /// A reply later than this after transmit counts as missed. The deadline is measured from
        /// the arm time.
        /// </summary>
        public static readonly TimeSpan ResponseDeadline = TimeSpan.FromSeconds(20);

        // Window for a power reading: the resolved heartbeat period plus six
        // seconds of read slack, never shorter than nine seconds.
        internal static TimeSpan PowerReadingWindow(int heartbeatSeconds)
            => TimeSpan.FromSeconds(Math.Max(9, Resolve(heartbeatSeconds) + 6));

        /// <summary>
        /// Values below the minimum (including a persisted 0) resolve to the
        /// default; values above the maximum are clamped to it.
        /// </summary>
        public static int Resolve(int stored)
            => stored < MinSeconds ? DefaultSeconds : (stored > MaxSeconds ? MaxSeconds : stored);

        /// <summary>
        /// The heartbeat's per-write arm decision: a write queued on one link is
        /// never transmitted on another or on a dropped link. When it may
        /// transmit, the response deadline is armed only if idle, so a pending
        /// read is never double-armed.
        /// </summary>
        public static bool TryStartPoll(StatResponseDeadline deadline,
            long queuedOnLink, long currentLink, bool connected,
            out long? armedUnder)
        {
            armedUnder = null;
            // A write queued under a different link, or made while disconnected, is dropped
            // without arming anything.
            if (!DeviceConnectionPolicy.MayTransmit(queuedOnLink, currentLink, connected))
                return false;
            // A user status read may already own the one response deadline;
            // never double-arm.
            armedUnder = deadline.ArmIfIdle();
            // True means the write may go out. armedUnder is null when another poll already owned
            // the deadline, so this write has no window to withdraw.
            return true;
        }
    }

    /// <summary>
    /// The heartbeat's STAT response deadline as a re-armable policy with an
    /// explicit generation: one pending poll owns it at a time, and expiry is
    /// only reported for the current arm.
    /// </summary>
    public sealed class StatResponseDeadline
    {
        /// <summary>
        /// The clock is injected so that expiry can be tested without real waiting.
        /// </summary>
        private readonly Func<DateTime> clock;
        private readonly TimeSpan limit;
        private DateTime? armedAt;
        private long generation;
        private readonly object gate = new();

        public StatResponseDeadline(Func<DateTime> clock, TimeSpan limit)
        {
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            this.limit = limit;
        }

        public long Generation
        {
            get { lock (gate) return generation; }
        }

        public bool IsArmed
        {
            get { lock (gate) return armedAt is not null; }
        }

        // Returns the arm's generation (non-null only when this call armed it),
        // so a failed write can withdraw exactly its own window.
        public long? ArmIfIdle()
        {
            lock (gate)
            {
                // Already armed, so the existing owner keeps its window and this caller gets null.
                if (armedAt is not null) return null;
                armedAt = clock(); // the transmit time — NOT the reply time
                // Arming bumps the generation, as does Reset, so every arm has its own generation.
                generation++;
                return generation;
            }
        }

        public void OnReply()
        {
            // A reply clears the window whatever the generation, and clearing an idle deadline has
            // no effect.
            lock (gate) armedAt = null;
        }

        // Disarm only while the given arm's window is still current. Returns
        // whether this withdrawal removed a window.
        public bool Withdraw(long armedUnder)
        {
            lock (gate)
            {
                // A stale generation, or a window already cleared by a reply, is left alone.
                if (armedAt is null || armedUnder != generation) return false;
                armedAt = null;
                return true;
            }
        }

        /// <summary>Session reset: clears the arm and bumps the generation so
        /// an earlier arm no longer matches.</summary>
        public void Reset()
        {
            lock (gate)
            {
                // After the bump, any earlier armedUnder fails the checks in Withdraw and
                // Remaining.
                generation++;
                armedAt = null;
            }
        }

        /// <summary>
        /// Time left until the deadline for the given arm; zero once elapsed,
        /// null when the window is closed or belongs to another generation.
        /// </summary>
        public TimeSpan? Remaining(long armedUnder)
        {
            lock (gate)
            {
                if (armedAt is null || armedUnder != generation) return null;
                // For example, with an arm at 10:00:00, a 20-second limit and a time of 10:00:15,
                // this gives 5 seconds. At 10:00:25 it is clamped to zero.
                var due = armedAt.Value + limit - clock();
                return due > TimeSpan.Zero ? due : TimeSpan.Zero;
            }
        }
    }
}
