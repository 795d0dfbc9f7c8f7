using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using ZenbeTro.Helpers;

namespace ZenbeTro.Engines
{
    /// <summary>
    /// Learns a start-offset adjustment in seconds for scheduled top-ups: positive values mean
    /// start earlier, negative mean start later; callers are expected to bound the running total
    /// with ClampOffset.
    /// </summary>
    internal sealed class SchedulerAdaptiveTiming
    {
        private const int MaximumOffsetSeconds = 1800;
        private const int StartLateSeconds = 120;
        private const int ArrivalEarlySeconds = 900;
        private const int ArrivalLateSeconds = 300;
        private const int StartEarlierBySeconds = 90;
        private const int StartLaterBySeconds = 60;

        private TopUp? topUp;
        private bool awaitingArrival;

        internal static int ClampOffset(int seconds)
        {
            // Keeps the accumulated offset within ±1800 s, i.e. at most 30 minutes either way.
            return Math.Clamp(seconds, -MaximumOffsetSeconds, MaximumOffsetSeconds);
        }

        internal int Start(
            ulong address,
            long generation,
            DateTime target,
            int level,
            DateTime now)
        {
            TopUp? existingTopUp = topUp;
            // Re-starting the same top-up (same device and target) is a no-op, so repeated starts
            // do not reset tracking or apply the late-start nudge twice.
            if (existingTopUp != null
                && existingTopUp.Address == address
                && existingTopUp.Target == target)
            {
                return 0;
            }

            topUp = new TopUp(address, generation, target, level);
            awaitingArrival = true;
            // Starting more than 120 s past the target means the schedule fired too late, so the
            // offset is nudged 90 s earlier.
            return (now - target).TotalSeconds > StartLateSeconds
                ? StartEarlierBySeconds
                : 0;
        }

        internal int Observe(
            ulong address,
            long generation,
            uint percent,
            DateTime now,
            int graceSeconds)
        {
            if (!awaitingArrival)
            {
                return 0;
            }

            // The top-up is abandoned without learning if the device or generation changed or the
            // hold window has ended.
            if (topUp!.Address != address
                || topUp.Generation != generation
                || now > DesktopChargingPolicy.HoldEnd(topUp.Target, graceSeconds))
            {
                Interrupt();
                return 0;
            }

            if (percent < topUp.Level)
            {
                return 0;
            }

            Interrupt();
            // Positive when the level was reached before target. Example: reached 20 min early
            // (1200 s > 900) → start 60 s later; reached 6 min late (-360 < -300) → start 90 s
            // earlier; anything between → no change.
            double secondsEarly = (topUp.Target - now).TotalSeconds;
            if (secondsEarly > ArrivalEarlySeconds)
            {
                return -StartLaterBySeconds;
            }

            return secondsEarly < -ArrivalLateSeconds ? StartEarlierBySeconds : 0;
        }

        internal void Interrupt()
        {
            awaitingArrival = false;
        }

        private sealed record TopUp(
            ulong Address,
            long Generation,
            DateTime Target,
            int Level);
    }
}
