using System;
using System.Collections.Generic;

namespace ZenbeTro.Engines.Passthrough;

/// <summary>
/// Pure decision logic behind laptop passthrough: the per-device mode, the
/// device-side pause and resume command batches, the trickle guard's strike
/// latch, and the generations that decide whether a post-pause sample may
/// count at all. No device I/O is done here; callers write the returned
/// commands.
/// </summary>
internal sealed class PassthroughPolicy
{
    // Fixed PDO voltage commands sent on a mode change of a PD-capable
    // device: VOLT0 when passthrough disengages, VOLT5 when it engages.
    internal const string Volt0 = "AT+VOLT0";
    internal const string Volt5 = "AT+VOLT5";

    // Device-side pause (PIO20) and release (PIO21); the head of the pause
    // and resume command batches.
    internal const string Pio20 = "AT+PIO20";
    internal const string Pio21 = "AT+PIO21";

    // Auto-forwarding latch: AAUT1 while passthrough stays engaged during a
    // pause, AAUT0 otherwise and always on resume.
    internal const string Aaut0 = "AT+AAUT0";
    internal const string Aaut1 = "AT+AAUT1";

    // Verification samples below this power count as a trickle strike.
    internal const double TrickleFloorWatts = 0.2;

    // Consecutive post-pause below-floor results that latch the guard.
    internal const int StrikesToLatch = 2;

    // Wall time between the pause completing and the verification sample.
    internal const int VerifyDelaySeconds = 6;

    // A verification sample must be taken at least this long after the
    // pause completed to count.
    internal const int MinSampleAgeSeconds = 2;

    /// <summary>
    /// Maps a serialized policy value onto its effective mode. Unknown values
    /// map to Off.
    /// </summary>
    internal static PassthroughMode FromStored(int value) => value switch
    {
        (int)PassthroughMode.AlwaysOn => PassthroughMode.AlwaysOn,
        (int)PassthroughMode.Auto => PassthroughMode.Auto,
        _ => PassthroughMode.Off,
    };

    internal PassthroughMode Mode { get; private set; } = PassthroughMode.Off;
    internal bool Capable { get; private set; }
    internal bool PdCapable { get; private set; }
    internal int Strikes { get; private set; }
    internal ulong Address { get; private set; }

    /// <summary>
    /// Advanced at every connection event, write start, mode change and
    /// resume. Verification tickets compare against it; an advance makes them
    /// stale.
    /// </summary>
    internal long Generation { get; private set; }

    internal bool Latched => Strikes >= StrikesToLatch;
    internal bool EngagedEffective => Capable && !Latched && Mode == PassthroughMode.AlwaysOn;

    /// <summary>
    /// Device arrival. Always advances the generation and seeds the strike
    /// count from the stored value.
    /// </summary>
    internal void Attach(ulong address, bool capable, bool pdCapable, PassthroughMode mode, int strikes)
    {
        Address = address;
        Capable = capable;
        PdCapable = pdCapable;
        Mode = mode;
        // A negative stored count is clamped to zero, so the guard can never start below an
        // unlatched baseline.
        Strikes = Math.Max(0, strikes);
        // Advanced after all fields are set, so any ticket issued for the previous device or
        // session fails the generation check in Complete.
        Generation++;
    }

    /// <summary>
    /// A device write starts: advances the generation so an in-flight pause
    /// verification is discarded.
    /// </summary>
    internal void CancelPending() => Generation++;

    internal void Detach()
    {
        Capable = false;
        PdCapable = false;
        // Address is kept, but the generation advance alone makes every outstanding ticket stale.
        Generation++;
    }

    /// <summary>
    /// Applies a mode change. Returns the command batch to write in order
    /// (empty when the effective engagement does not change): the PD voltage
    /// command first, followed by the pause commands when a pause is active.
    /// </summary>
    /// <param name="next">Mode the caller wants installed.</param>
    /// <param name="paused">A trickle pause is currently active.</param>
    internal IReadOnlyList<string> ChangeMode(PassthroughMode next, bool paused)
    {
        // Engagement is sampled before and after the mode change, so switching between Off and
        // Auto yields an empty batch because neither is engaged.
        bool wasEngaged = EngagedEffective;
        Mode = next;
        // Advanced even when the batch is empty, so any mode change invalidates a pending
        // verification.
        Generation++;
        bool isEngaged = EngagedEffective;
        var batch = new List<string>();
        if (Capable && wasEngaged != isEngaged)
        {
            if (PdCapable)
                batch.Add(isEngaged ? Volt5 : Volt0);
            // Pause commands are built after Mode is updated, so AAUT follows the new engagement;
            // for example, switching to AlwaysOn while paused yields VOLT5, PIO20, AAUT1.
            if (paused)
                batch.AddRange(PauseCommands());
        }
        return batch;
    }

    /// <summary>
    /// The device-side pause batch. A capable device additionally gets AAUT1
    /// while passthrough is effectively engaged and AAUT0 otherwise.
    /// </summary>
    internal IReadOnlyList<string> PauseCommands()
    {
        if (!Capable)
            return new[] { Pio20 };
        return new[] { Pio20, EngagedEffective ? Aaut1 : Aaut0 };
    }

    /// <summary>
    /// Restores a previous mode after a failed change.
    /// </summary>
    internal void RevertMode(PassthroughMode previous)
    {
        Mode = previous;
        Generation++;
    }

    /// <summary>
    /// The device-side resume batch: AT+PIO21 releases the pause, then a
    /// capable device gets AAUT0.
    /// </summary>
    internal IReadOnlyList<string> ResumeCommands()
    {
        // Resume invalidates any pending verification ticket, because a sample taken after release
        // no longer measures the paused state.
        Generation++;
        if (!Capable)
            return new[] { Pio21 };
        return new[] { Pio21, Aaut0 };
    }

    /// <summary>
    /// Creates the verification ticket after a pause completes. Null unless
    /// passthrough is still effectively engaged. The caller passes the ticket
    /// back in <see cref="Complete"/>; the ticket's generation check makes a
    /// late verification harmlessly stale.
    /// </summary>
    internal VerificationTicket? BeginPauseVerification(DateTime pausedAtUtc)
    {
        if (!EngagedEffective)
            return null;
        return new VerificationTicket(Generation, Address, pausedAtUtc);
    }

    /// <summary>
    /// Evaluates the verification sample against the ticket captured at
    /// pause time. A sample strikes only when the ticket is current, for the
    /// same device address, passthrough is still engaged, and the sample is
    /// connected, externally powered, taken late enough after the pause and
    /// finite.
    /// </summary>
    internal TrickleOutcome Complete(
        VerificationTicket? ticket, TrickleSample? sample)
    {
        // Stale results leave Strikes untouched, so a reconnect, write or mode change during the
        // delay neither adds nor clears a strike.
        if (ticket is null || ticket.Generation != Generation
            || ticket.Address != Address || !EngagedEffective)
        {
            return new TrickleOutcome(TrickleVerdict.Stale, Strikes, false);
        }
        if (sample is null || !sample.Connected || !sample.ExternalPower
            || sample.SampledAtUtc is not DateTime at
            || at < ticket.PausedAtUtc.AddSeconds(MinSampleAgeSeconds)
            || !double.IsFinite(sample.Watts))
        {
            // An inconclusive sample neither strikes nor resets, so the strike streak survives a
            // disconnected or unpowered reading.
            return new TrickleOutcome(TrickleVerdict.Inconclusive, Strikes, false);
        }
        if (sample.Watts >= TrickleFloorWatts)
        {
            // The third field reports whether Strikes changed, so the caller persists only on a
            // real change.
            bool reset = Strikes != 0;
            Strikes = 0;
            return new TrickleOutcome(TrickleVerdict.Verified, 0, reset);
        }
        // With StrikesToLatch = 2, a first low sample gives Trickle with 1 strike and the second
        // gives Latched; once latched, EngagedEffective is false, so later tickets are never
        // issued.
        Strikes++;
        return new TrickleOutcome(
            Latched ? TrickleVerdict.Latched : TrickleVerdict.Trickle, Strikes, true);
    }

    internal sealed class VerificationTicket
    {
        internal VerificationTicket(long generation, ulong address, DateTime pausedAtUtc)
        {
            Generation = generation;
            Address = address;
            PausedAtUtc = pausedAtUtc;
        }
        internal long Generation { get; }
        internal ulong Address { get; }
        internal DateTime PausedAtUtc { get; }
    }

    internal sealed record TrickleSample(
        bool Connected, bool ExternalPower, DateTime? SampledAtUtc, double Watts);
}
