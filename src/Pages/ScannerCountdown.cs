using System;

namespace ZenbeTro.Pages
{
    /// <summary>
    /// The scanner's auto-connect countdown: a deadline that starts when the automatic phase
    /// (testing / connecting) begins and is dropped when it ends. The window is the checker's
    /// first-connection timeout.
    /// </summary>
    internal sealed class ScannerCountdown
    {
        internal static readonly TimeSpan Window = TimeSpan.FromMilliseconds(SysanixDeviceChecker.FIRST_CONNECTION_TIMEOUT_MS);

        private DateTime? deadlineUtc;

        /// <summary>
        /// Starts the deadline when <paramref name="active"/> turns true and clears it when it
        /// turns false; returns whether the countdown is on.
        /// </summary>
        public bool Sync(bool active, DateTime nowUtc)
        {
            if (!active)
            {
                deadlineUtc = null;
                return false;
            }
            deadlineUtc ??= nowUtc + Window;
            return true;
        }

        /// <summary>The countdown line, or null when the countdown is off.</summary>
        public string? Title(DateTime nowUtc)
        {
            if (deadlineUtc is not { } deadline)
            {
                return null;
            }
            var seconds = (int)Math.Ceiling((deadline - nowUtc).TotalSeconds);
            return seconds > 0
                ? $"Connecting automatically in {seconds} s"
                : "Connecting automatically…";
        }
    }
}
