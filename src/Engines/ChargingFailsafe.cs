/*
 * Tracks a timed charging handshake: Begin arms a duration, a matching timer echo then a mode-1
 * reply to a sent mode command unlock CanRetire, and any other mode resets.
 */
namespace ZenbeTro.Engines;

internal sealed class ChargingFailsafe
{
    private int seconds;
    private DateTimeOffset expires;
    private bool timerOnAcknowledged, modeSent, modeAcknowledged;

    internal void Begin(int duration, DateTimeOffset now)
    {
        Reset();
        seconds = duration;
        expires = now.AddSeconds(duration);
    }

    internal void MarkModeSent() => modeSent = seconds > 0;

    internal void ReceiveTimerOn(int value)
        => timerOnAcknowledged = seconds > 0 && value == seconds;

    internal void ReceiveMode(int mode)
    {
        if (mode != 1) { Reset(); return; }
        if (!modeSent) return; // an unsolicited START is not our ACK
        // Requires the timer echo first, so ReceiveTimerOn must precede ReceiveMode.
        modeAcknowledged = timerOnAcknowledged;
        modeSent = false;
    }

    /// <summary>
    /// Begin(30, t) expires at t+30, so retiring is allowed only before t+24.
    /// </summary>
    internal bool CanRetire(bool outputOn, bool externalPower, DateTimeOffset now)
        => modeAcknowledged && outputOn && externalPower
            && expires - now > TimeSpan.FromSeconds(6);

    internal void Reset()
    {
        seconds = 0;
        timerOnAcknowledged = modeSent = modeAcknowledged = false;
    }
}
