using ZenbeTro.Services.Layout;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>Job 29: portrait or landscape, the remembered choice, and the Control page split.</summary>
public sealed class LayoutTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "zenbetro-layout-" + Guid.NewGuid().ToString("N"));
    private string LayoutFile => Path.Combine(folder, LandscapeModePreference.FileName);

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void LandscapeChoiceAndWindowSizeAreRemembered()
    {
        var preference = new LandscapeModePreference(LayoutFile);
        Assert.True(preference.IsEnabled);
        bool? raised = null;
        preference.Changed += value => raised = value;
        Assert.True(preference.Set(false));
        Assert.False(raised);
        preference.RememberWindowSize(900, 700);

        var reopened = new LandscapeModePreference(LayoutFile);
        Assert.False(reopened.IsEnabled);
        Assert.Equal((900d, 700d), reopened.WindowSize);
        Assert.False(reopened.Set(false));
    }

    [Fact]
    public void MalformedLayoutValuesMeanPortrait()
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(LayoutFile, "{\"landscapeModeEnabled\":\"true\",\"width\":-1,\"height\":700}");
        var preference = new LandscapeModePreference(LayoutFile);
        Assert.False(preference.IsEnabled);
        Assert.Null(preference.WindowSize);
        Assert.False(LandscapeModePreference.InterpretStoredValue("[true]"));
        Assert.False(LandscapeModePreference.InterpretStoredValue("{broken"));
    }

    [Fact]
    public void StartupSizeFitsTheWorkAreaWithoutGrowing()
    {
        Assert.Null(LandscapeLayoutRules.StartupSize(false, 1920, 1080, 400, 600, 4000, 4000));
        Assert.Equal((1024d, 640d), LandscapeLayoutRules.StartupSize(true, 1024, 768, 400, 600, 4000, 4000));
        Assert.Equal((1280d, 800d), LandscapeLayoutRules.FitSize(2560, 1440, 400, 600, 4000, 4000));
        Assert.Equal((400d, 600d), LandscapeLayoutRules.FitSize(300, 200, 400, 600, 4000, 4000));
        Assert.False(LandscapeLayoutRules.IsLandscape(800, 800));
    }

    [Theory]
    [InlineData(-50, 300, 0, 1000, 0)]
    [InlineData(900, 300, 0, 1000, 700)]
    [InlineData(200, 1200, 0, 1000, 0)]
    [InlineData(150, 300, 100, 1000, 150)]
    public void WindowsAreKeptInsideTheWorkArea(double origin, double size, double workOrigin, double workSize, double expected)
    {
        Assert.Equal(expected, LandscapeLayoutRules.ClampOrigin(origin, size, workOrigin, workSize));
    }

    [Fact]
    public void ControlPageSplitFillsTheWidth()
    {
        foreach (var width in new[] { 500d, 1280d, 2560d })
        {
            var pane = ControlLayoutRules.LandscapePaneWidth(width);
            Assert.Equal(width, pane + ControlLayoutRules.Gutter + ControlLayoutRules.LandscapeCardAreaWidth(width), 6);
        }
        Assert.True(ControlLayoutRules.TwoCardColumnsFit(612));
        Assert.False(ControlLayoutRules.TwoCardColumnsFit(611));
        Assert.True(ControlLayoutRules.CardWidth(360, 700, 768) <= ControlLayoutRules.CardContentWidth(360));
    }
}
