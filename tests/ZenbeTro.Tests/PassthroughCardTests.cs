using ZenbeTro.Engines.Passthrough;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>Job 12: the pass-through card on the Control page and the taps it takes.</summary>
public class PassthroughCardTests
{
    private static readonly object Engine = new();
    private static readonly PassthroughCardBinding Captured = new(Engine, 0xABC, 4, 9, PassthroughMode.Auto);
    private static readonly PassthroughCardLiveFacts Live = new(
        SameEngine: true, Disposed: false, Connected: true, LinkGeneration: 4, SettingsAddress: 0xABC,
        PolicyAddress: 0xABC, PolicyGeneration: 9, PolicyMode: PassthroughMode.Auto,
        StoredMode: PassthroughMode.Auto, ManualOn: false);

    [Fact]
    public void TheCardCyclesOffAutoAlwaysOn()
    {
        var auto = PassthroughCardRules.Build(new PassthroughCardSnapshot(true, true, PassthroughMode.Auto, false));

        Assert.Equal(("AUTO", PassthroughCardTone.Off, PassthroughMode.AlwaysOn), (auto.Label, auto.Tone, auto.NextMode));
        Assert.Equal(PassthroughMode.Auto, PassthroughCardRules.NextMode(PassthroughMode.Off));
        Assert.Equal(PassthroughMode.Off, PassthroughCardRules.NextMode(PassthroughMode.AlwaysOn));
        Assert.Equal(PassthroughTapDecision.Proceed, PassthroughCardTapDecision(Live));
    }

    [Fact]
    public void ALatchedAlwaysOnReadsOffWithAWarningAndAFailedTapSaysSo()
    {
        var latched = PassthroughCardRules.Build(new PassthroughCardSnapshot(true, true, PassthroughMode.AlwaysOn, true));
        Assert.Equal(("OFF", PassthroughCardTone.Warning), (latched.Label, latched.Tone));

        var refused = PassthroughCardRules.Build(new PassthroughCardSnapshot(true, true, PassthroughMode.Off, false),
            PassthroughChangeResult.NotApplied);
        Assert.StartsWith("Not applied", refused.Subtitle);
        Assert.False(PassthroughCardRules.Build(new PassthroughCardSnapshot(true, false, PassthroughMode.Off, false)).Visible);
    }

    [Fact]
    public void ATapOnAnOutdatedCardOrUnderManualSwitchIsNotSent()
    {
        Assert.Equal(PassthroughTapDecision.ManualSwitchOwnsOutput, PassthroughCardTapDecision(Live with { ManualOn = true }));
        Assert.Equal(PassthroughTapDecision.Stale, PassthroughCardTapDecision(Live with { StoredMode = PassthroughMode.Off }));
        Assert.Equal(PassthroughTapDecision.Stale, PassthroughCardTapDecision(Live with { LinkGeneration = 5 }));
        Assert.Equal(PassthroughTapDecision.Stale, PassthroughCardTapDecision(Live with { Connected = false, ManualOn = true }));
    }

    [Fact]
    public void AChangeIsAppliedInterruptedNotAppliedOrSuperseded()
    {
        Assert.Equal(PassthroughChangeResult.Applied, PassthroughOutcomeRules.Outcome(2, 2, false, false));
        Assert.Equal(PassthroughChangeResult.Interrupted, PassthroughOutcomeRules.Outcome(1, 2, false, true));
        Assert.Equal(PassthroughChangeResult.NotApplied, PassthroughOutcomeRules.Outcome(0, 2, false, true));
        Assert.Equal(PassthroughChangeResult.Superseded, PassthroughOutcomeRules.Outcome(0, 2, true, true));
    }

    private static PassthroughTapDecision PassthroughCardTapDecision(PassthroughCardLiveFacts live) =>
        PassthroughCardTapRules.Decide(Captured, live);
}
