using ZenbeTro.Services.Layout;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>Job 29: portrait and landscape layout.</summary>
public class LayoutTests
{
    [Fact]
    public void LandscapeStartsAtTheTargetSizeScaledDownToTheWorkArea()
    {
        Assert.Equal((1280.0, 800.0), LandscapeLayoutRules.StartupSize(true, 1920, 1080, 400, 300, 4000, 4000));
        Assert.Equal((1024.0, 640.0), LandscapeLayoutRules.StartupSize(true, 1024, 768, 400, 300, 4000, 4000));
        Assert.Null(LandscapeLayoutRules.StartupSize(false, 1024, 768, 400, 300, 4000, 4000));
        Assert.True(LandscapeLayoutRules.IsLandscape(1280, 800));
        Assert.False(LandscapeLayoutRules.IsLandscape(800, 800));
    }

    [Fact]
    public void FitNeverScalesUpAndMinimumWins()
    {
        Assert.Equal((1280.0, 800.0), LandscapeLayoutRules.FitSize(0, -1, 400, 300, 4000, 4000));
        Assert.Equal((600.0, 500.0), LandscapeLayoutRules.FitSize(320, 200, 600, 500, 550, 450));
    }

    [Fact]
    public void WindowsAreKeptInsideTheWorkAreaOrPinnedToItsOrigin()
    {
        Assert.Equal(720, LandscapeLayoutRules.ClampOrigin(900, 1200, 0, 1920));
        Assert.Equal(0, LandscapeLayoutRules.ClampOrigin(-50, 1200, 0, 1920));
        Assert.Equal(100, LandscapeLayoutRules.ClampOrigin(400, 2500, 100, 1920));
    }

    [Fact]
    public void HeaderBelowTheBluetoothBannerGivesUpItsTopInset()
    {
        Assert.Equal((8.0, 55.0), HeaderLayoutRules.BelowBluetoothBanner(36, 83));
        Assert.Equal((6.0, 83.0), HeaderLayoutRules.BelowBluetoothBanner(6, 83));
    }
}
