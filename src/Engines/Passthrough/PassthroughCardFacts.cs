namespace ZenbeTro.Engines.Passthrough;

// The live state read when a tap arrives. It is compared against what the card
// was built from before the change is sent.
internal readonly record struct PassthroughCardLiveFacts(
    bool SameEngine,
    bool Disposed,
    bool Connected,
    long LinkGeneration,
    ulong SettingsAddress,
    ulong PolicyAddress,
    long PolicyGeneration,
    PassthroughMode PolicyMode,
    PassthroughMode StoredMode,
    bool ManualOn);

// The four-state card in the Device tab. Visibility, the tone and both labels
// are decided here in plain code, so the wording, the warning case and the
// cycle below are covered without a window.
internal sealed record PassthroughCardView(
    bool Visible,
    bool CanToggle,
    string Label,
    string Subtitle,
    PassthroughCardTone Tone,
    PassthroughMode NextMode,
    string AccessibleName);

internal static class PassthroughCardRules
{
    internal const string Title = "CarPlay / Data passthrough";

    internal static PassthroughCardView Build(
        PassthroughCardSnapshot snapshot,
        PassthroughChangeResult lastChange = PassthroughChangeResult.Unchanged)
    {
        // A hidden card still names Off as its next mode and keeps the title as its accessible
        // name.
        if (!snapshot.EngineRunning || !snapshot.Capable)
        {
            // No unit here, so CarPlay passthrough is not a labelled control.
            return new PassthroughCardView(
                false,
                false,
                string.Empty,
                string.Empty,
                PassthroughCardTone.Off,
                PassthroughMode.Off,
                Title);
        }

        // Only AlwaysOn splits on Latched, which yields an OFF label with the Warning tone.
        // Latched with Auto or Off shows the normal label.
        var (label, subtitle, tone) = snapshot.Mode switch
        {
            // Latched reads as off to the driver, because that is what the
            // unit is doing. The warning carries the reason.
            PassthroughMode.AlwaysOn when snapshot.Latched => (
                "OFF",
                "The unit did not trickle after two pauses, so pauses use full off.",
                PassthroughCardTone.Warning),
            PassthroughMode.AlwaysOn => (
                "ON",
                "Trickle on every pause, for laptops and hubs.",
                PassthroughCardTone.On),
            PassthroughMode.Auto => (
                "AUTO",
                "No CarPlay host on Windows, so the trickle stays off.",
                PassthroughCardTone.Off),
            _ => (
                "OFF",
                "Normal pause: 0 W when over the limit.",
                PassthroughCardTone.Off),
        };

        // One line on the card for an act that did not stick.
        if (NoteFor(lastChange) is { } note)
        {
            // A note replaces the mode subtitle but never the label, tone or next mode, so the
            // card still offers the same cycle step.
            subtitle = note;
        }

        // The accessible name is always the fixed title, never the label, so it does not change
        // with the mode.
        return new PassthroughCardView(
            true,
            true,
            label,
            subtitle,
            tone,
            NextMode(snapshot.Mode),
            Title);
    }

    // One command, the command the card is currently offering.
    internal static PassthroughMode NextMode(PassthroughMode mode) => mode switch
    {
        PassthroughMode.Off => PassthroughMode.Auto,
        PassthroughMode.Auto => PassthroughMode.AlwaysOn,
        _ => PassthroughMode.Off,
    };

    // Null when the last tap is still good, so the subtitle stays what it is.
    internal static string? NoteFor(PassthroughChangeResult lastChange) => lastChange switch
    {
        PassthroughChangeResult.NotLinked =>
            "Not sent: the unit is not linked. The setting applies at the next connect.",
        PassthroughChangeResult.NotApplied =>
            "Not applied: the unit did not take the change. The previous setting is back.",
        PassthroughChangeResult.Interrupted =>
            "Sysanix couldn't confirm the whole change. Reconnect the device to check its state.",
        PassthroughChangeResult.StaleTap =>
            "Not sent: the card was out of date. Nothing was changed. Tap again to act on the current state.",
        PassthroughChangeResult.ManualSwitchOwnsOutput =>
            "Not sent: Manual Switch owns the output. Nothing was saved. Turn Manual Switch off first.",
        _ => null,
    };
}

// Compares the facts captured when the card was built with the live facts at
// tap time. The card only acts on a connected engine.
internal static class PassthroughCardTapRules
{
    /// <summary>
    /// A live engine that is disposed or disconnected is stale before the Manual Switch check, so
    /// Manual Switch only wins on a connected engine. Both the settings and policy addresses must
    /// equal the one captured address, and both the policy mode and the stored mode must equal the
    /// mode the card rendered; any single mismatch makes the tap stale.
    /// </summary>
    internal static PassthroughTapDecision Decide(
        PassthroughCardBinding captured,
        PassthroughCardLiveFacts live) =>
        !live.SameEngine || live.Disposed || !live.Connected
            ? PassthroughTapDecision.Stale
            : live.ManualOn
                ? PassthroughTapDecision.ManualSwitchOwnsOutput
            : live.LinkGeneration != captured.LinkGeneration
                || live.SettingsAddress != captured.Address
                || live.PolicyAddress != captured.Address
                || live.PolicyGeneration != captured.PolicyGeneration
                || live.PolicyMode != captured.RenderedMode
                || live.StoredMode != captured.RenderedMode
                    ? PassthroughTapDecision.Stale
                    : PassthroughTapDecision.Proceed;
}

// The three-way call on a change: every chosen bit landed, nothing landed, or
// something landed short of it (or it is unknown what landed).
internal static class PassthroughOutcomeRules
{
    internal static PassthroughChangeResult Outcome(
        int written,
        int total,
        bool generationMoved,
        bool restored,
        bool unknown = false)
    {
        // A count at or past the total is Applied, so a total of zero with zero written is Applied
        // too.
        if (written >= total)
        {
            return PassthroughChangeResult.Applied;
        }

        // Any partial write, or an unknown count, is Interrupted even when the old setting was
        // restored. NotApplied needs zero writes, an unmoved generation and a restore; zero writes
        // otherwise count as Superseded.
        return written > 0 || unknown
            ? PassthroughChangeResult.Interrupted
            : !generationMoved && restored
                ? PassthroughChangeResult.NotApplied
                : PassthroughChangeResult.Superseded;
    }
}
