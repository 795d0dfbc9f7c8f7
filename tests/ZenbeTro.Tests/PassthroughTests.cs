using ZenbeTro.Engines.Passthrough;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>Job 12: pass-through Off → Auto → Always on, and the trickle guard behind it.</summary>
public class PassthroughTests
{
    private static readonly DateTime Paused = new(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    private static PassthroughPolicy AlwaysOnPolicy(int strikes = 0)
    {
        var policy = new PassthroughPolicy();
        policy.Attach(0xABC, capable: true, pdCapable: true, PassthroughMode.AlwaysOn, strikes);
        return policy;
    }

    private static PassthroughPolicy.TrickleSample Sample(double watts, int secondsAfterPause = 3) =>
        new(true, true, Paused.AddSeconds(secondsAfterPause), watts);

    [Fact]
    public void EngagingAndDisengagingSendsTheVoltageAndPauseCommands()
    {
        var policy = new PassthroughPolicy();
        policy.Attach(0xABC, capable: true, pdCapable: true, PassthroughMode.Off, 0);

        Assert.Empty(policy.ChangeMode(PassthroughMode.Auto, paused: false));
        Assert.Equal(new[] { "AT+VOLT5" }, policy.ChangeMode(PassthroughMode.AlwaysOn, paused: false));
        Assert.True(policy.EngagedEffective);
        Assert.Equal(new[] { "AT+VOLT0", "AT+PIO20", "AT+AAUT0" }, policy.ChangeMode(PassthroughMode.Off, paused: true));
    }

    [Fact]
    public void StoredValuesMapOntoModesAndUnknownOnesAreOff()
    {
        Assert.Equal(PassthroughMode.Off, PassthroughPolicy.FromStored(0));
        Assert.Equal(PassthroughMode.Auto, PassthroughPolicy.FromStored(1));
        Assert.Equal(PassthroughMode.AlwaysOn, PassthroughPolicy.FromStored(2));
        Assert.Equal(PassthroughMode.Off, PassthroughPolicy.FromStored(7));
    }

    [Fact]
    public void AnIncapableChargerGetsNoPassthroughCommands()
    {
        var policy = new PassthroughPolicy();
        policy.Attach(0xABC, capable: false, pdCapable: true, PassthroughMode.Off, 0);

        Assert.Empty(policy.ChangeMode(PassthroughMode.AlwaysOn, paused: true));
        Assert.Equal(new[] { "AT+PIO20" }, policy.PauseCommands());
        Assert.Equal(new[] { "AT+PIO21" }, policy.ResumeCommands());
    }

    [Fact]
    public void TwoPausesWithoutTrickleLatchTheGuard()
    {
        var policy = AlwaysOnPolicy();
        Assert.Equal(new[] { "AT+PIO20", "AT+AAUT1" }, policy.PauseCommands());

        var first = policy.Complete(policy.BeginPauseVerification(Paused), Sample(0.1));
        var second = policy.Complete(policy.BeginPauseVerification(Paused), Sample(0.0));

        Assert.Equal(new TrickleOutcome(TrickleVerdict.Trickle, 1, true), first);
        Assert.Equal(new TrickleOutcome(TrickleVerdict.Latched, 2, true), second);
        Assert.False(policy.EngagedEffective);
        Assert.Null(policy.BeginPauseVerification(Paused));
        Assert.Equal(new[] { "AT+PIO20", "AT+AAUT0" }, policy.PauseCommands());
    }

    [Fact]
    public void ATrickleClearsTheStrikes()
    {
        var policy = AlwaysOnPolicy(strikes: 1);
        var outcome = policy.Complete(policy.BeginPauseVerification(Paused), Sample(0.5));

        Assert.Equal(new TrickleOutcome(TrickleVerdict.Verified, 0, true), outcome);
    }

    [Fact]
    public void StaleTicketsAndEarlyOrUnpoweredSamplesLeaveStrikesAlone()
    {
        var policy = AlwaysOnPolicy(strikes: 1);
        var ticket = policy.BeginPauseVerification(Paused);

        Assert.Equal(TrickleVerdict.Inconclusive, policy.Complete(ticket, Sample(0.0, secondsAfterPause: 1)).Verdict);
        Assert.Equal(TrickleVerdict.Inconclusive, policy.Complete(ticket, new(true, false, Paused.AddSeconds(3), 0.0)).Verdict);
        policy.CancelPending();
        Assert.Equal(new TrickleOutcome(TrickleVerdict.Stale, 1, false), policy.Complete(ticket, Sample(0.0)));
        Assert.Equal(1, policy.Strikes);
    }
}
