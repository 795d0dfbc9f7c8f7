/*
 * Turns the charger's stuck-power reply into a state, the text to show, and whether to prompt now.
 * Queries are gated on firmware 35 or later, and Tracker raises a prompt only on entering a stuck
 * state.
 */
namespace ZenbeTro.Engines
{
    /// <summary>
    /// Decides whether, and how, to tell the user that the charger is stuck
    /// on low power.
    /// </summary>
    internal static class ChargerStuckPrompt
    {
        internal const int MinFirmware = 35;

        internal enum State { None = 0, StuckAfterWorking = 1, NeverWorked = 2 }

        /// <summary>
        /// A null firmware (not yet read) fails the pattern, so nothing is queried.
        /// </summary>
        internal static bool ShouldQuery(int? firmware) =>
            firmware is >= MinFirmware;

        internal static State? StateFromPayload(string? payload)
        {
            // Strips non-digit characters from both ends, so " 2\r\n" yields "2"; a null, empty,
            // digitless or multi-digit payload such as "12" maps to null.
            var text = payload ?? "";
            int start = 0, end = text.Length;
            while (start < end && !char.IsAsciiDigit(text[start])) start++;
            while (end > start && !char.IsAsciiDigit(text[end - 1])) end--;
            return text.Substring(start, end - start) switch
            {
                "0" => State.None,
                "1" => State.StuckAfterWorking,
                "2" => State.NeverWorked,
                _ => null,
            };
        }

        /// <summary>
        /// None yields null because there is nothing to tell the user.
        /// </summary>
        internal static (string Title, string Message)? MessageFor(State state) =>
            state switch
            {
                State.StuckAfterWorking => (
                    "Your charger is stuck on low power",
                    "Unplug the cable between the power adapter and the Sysanix, " +
                    "wait 5 seconds, then plug it back in."),
                State.NeverWorked => (
                    "Your charger is only giving low power",
                    "Unplug the cable between the power adapter and the Sysanix, " +
                    "wait 5 seconds, then plug it back in. If this keeps " +
                    "happening, the power adapter may not support 20 V USB-C " +
                    "charging."),
                _ => null,
            };

        internal sealed class Tracker
        {
            private bool stuck;
            /// <summary>
            /// Returns true only on a None-to-stuck transition, so repeated stuck reports, or a
            /// switch between the two stuck kinds, raise just one prompt.
            /// </summary>
            internal bool Update(State state)
            {
                lock (this)
                {
                    var nowStuck = state != State.None;
                    var changed = nowStuck && !stuck;
                    stuck = nowStuck;
                    return changed;
                }
            }
        }
    }
}
