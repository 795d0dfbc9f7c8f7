using System.Security.Cryptography;
using ZenbeTro.Services.Fleet;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>
/// Job 20: the Fleet dashboard's browser sign-in, through FleetDashboardSession's callback rules;
/// job 28: when the Fleet offer and intro show, through FleetPromoRules.
/// </summary>
public class FleetDashboardTests
{
    private static readonly string Token = new('T', 40);
    private static readonly byte[] Secret = Enumerable.Range(0, 32).Select(i => (byte)(i * 7)).ToArray();
    private static readonly string State = Convert.ToHexString(Secret).ToLowerInvariant();

    [Fact]
    public void SignInCallbackEchoingTheSecretOpensTheDashboard()
    {
        var callback = $"sysanix://fleet/session?t={Token}&state={State}";
        Assert.True(FleetDashboardSession.IsCallbackArgument(callback));
        Assert.True(FleetDashboardSession.TryAcceptCallback(callback, Secret, out var token));
        Assert.Equal(Token, token);

        var dashboard = FleetDashboardSession.DashboardUrl(token);
        Assert.Equal("https://sysanix.org/fleet/?cf_app=1&cf_session=" + Token, dashboard.AbsoluteUri);
        Assert.True(FleetDashboardSession.IsFleetWebOrigin(dashboard));
        Assert.False(FleetDashboardSession.IsSignIn(dashboard));
        Assert.True(FleetDashboardSession.IsSignIn(new Uri("https://sysanix.org/my-account/?cf_app=1")));
    }

    [Fact]
    public void CallbackWithAnotherSecretIsRefused()
    {
        var other = RandomNumberGenerator.GetBytes(32);
        var callback = $"sysanix://fleet/session?t={Token}&state={Convert.ToHexString(other).ToLowerInvariant()}";
        Assert.True(FleetDashboardSession.TryParseCallback(callback, out _, out _));
        Assert.False(FleetDashboardSession.TryAcceptCallback(callback, Secret, out var token));
        Assert.Null(token);
    }

    public static TheoryData<string> MalformedCallbacks => new()
    {
        $"sysanix://fleet/session?t={Token}&state={State.ToUpperInvariant()}",
        $"sysanix://fleet/session?t={new string('T', 31)}&state={State}",
        $"sysanix://fleet/session?t={Token}&t={Token}&state={State}",
        $"sysanix://fleet/session?t={Token}&state={State}#more",
        $"sysanix://fleet/pair?t={Token}&state={State}",
        $"sysanix://other/session?t={Token}&state={State}",
        $"https://fleet/session?t={Token}&state={State}",
        $"sysanix://fleet/session?t={Token}!&state={State}",
        $"sysanix://fleet/session?t={Token}&state={State}&pad={new string('x', 2048)}",
    };

    [Theory]
    [MemberData(nameof(MalformedCallbacks))]
    public void MalformedCallbacksAreRefused(string callback)
    {
        Assert.False(FleetDashboardSession.TryParseCallback(callback, out _, out _));
        Assert.False(FleetDashboardSession.TryAcceptCallback(callback, Secret, out _));
    }

    [Theory]
    [InlineData("https://sysanix.org/fleet/", true)]
    [InlineData("https://app.sysanix.org/fleet/", true)]
    [InlineData("http://sysanix.org/fleet/", false)]
    [InlineData("https://sysanix.org:8443/fleet/", false)]
    [InlineData("https://user@sysanix.org/fleet/", false)]
    [InlineData("https://sysanix.org.example.net/fleet/", false)]
    [InlineData("https://notsysanix.org/fleet/", false)]
    public void OnlyTheFleetSiteMaySignIn(string address, bool allowed)
    {
        Assert.Equal(allowed, FleetDashboardSession.IsFleetWebOrigin(new Uri(address)));
    }

    [Fact]
    public void ProtocolHandlerMustBeThisApp()
    {
        Assert.True(FleetDashboardSession.IsSysanixCommand("\"C:\\Program Files\\ZenbeTro\\ZenbeTro.exe\" \"%1\""));
        Assert.False(FleetDashboardSession.IsSysanixCommand("\"C:\\Other\\Other.exe\" \"%1\""));
        Assert.False(FleetDashboardSession.IsSysanixCommand(null));
    }

    [Fact]
    public void FleetOfferShowsUntilLinkedOrDismissedAndTheIntroOnlyOnce()
    {
        Assert.True(FleetPromoRules.CanShowIntro(linked: false, dismissed: false, introShown: false));
        Assert.False(FleetPromoRules.CanShowIntro(linked: false, dismissed: false, introShown: true));
        Assert.True(FleetPromoRules.CanOffer(linked: false, dismissed: false));
        Assert.False(FleetPromoRules.CanOffer(linked: true, dismissed: false));
        Assert.False(FleetPromoRules.CanOffer(linked: false, dismissed: true));
        Assert.False(FleetPromoRules.CanShowIntro(linked: true, dismissed: false, introShown: false));
    }
}
