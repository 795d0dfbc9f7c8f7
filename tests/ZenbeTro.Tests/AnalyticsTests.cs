using ZenbeTro.Services.Analytics;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>Job 26: crash reports leave nothing secret behind, and analytics follow the stored consent.</summary>
public sealed class AnalyticsTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "zenbetro-privacy-" + Guid.NewGuid().ToString("N"));
    private string ConsentFile => Path.Combine(folder, AnalyticsConsent.FileName);

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    private static Exception Thrown(Exception exception)
    {
        try { throw exception; }
        catch (Exception caught) { return caught; }
    }

    [Fact]
    public void RemoteCrashReportIsRedactedAndHoldsOnlyAllowedSystemInfo()
    {
        var inner = new InvalidOperationException("pair failed for sysanix://fleet/pair?p=eyJ0IjoiQUJDIn0");
        var crash = Thrown(new Exception("GET https://sysanix.org/fleet/?cf_session=secret123 failed; token=abc", inner));
        var systemInfo = new Dictionary<string, object?>
        {
            ["OSVersion"] = "Windows 11",
            ["ProcessorCount"] = 8,
            ["UserName"] = "alice",
            ["CommandLine"] = "ZenbeTro.exe sysanix://fleet/session?t=abc",
        };

        var remote = CrashReportSanitizer.RemoteSystemInfo(systemInfo);
        Assert.Equal(new[] { "OSVersion", "ProcessorCount" }, remote.Keys.OrderBy(k => k));
        var report = CrashReportSanitizer.BuildRemoteReport("Startup", DateTime.UtcNow, crash, remote);

        Assert.Contains("https://sysanix.org/fleet/?[redacted]", report);
        Assert.Contains("token=[redacted]", report);
        Assert.Contains("sysanix://[redacted]", report);
        Assert.Contains("[Inner 1] Type: System.InvalidOperationException", report);
        Assert.DoesNotContain("secret123", report);
        Assert.DoesNotContain("eyJ0", report);
        Assert.DoesNotContain("alice", report);
        Assert.EndsWith("=== END CRASH REPORT ===" + Environment.NewLine, report);
    }

    [Fact]
    public void RedactionLeavesOrdinaryWordsAlone()
    {
        Assert.Equal("format=json code=[redacted]", CrashReportSanitizer.RedactText("format=json code=1234"));
        Assert.Equal(string.Empty, CrashReportSanitizer.RedactText(null));
    }

    [Fact]
    public void LongReportsAndDeepChainsAreBounded()
    {
        Exception deepest = new("x");
        for (var i = 0; i < 15; i++) deepest = new Exception(new string('m', 1500), deepest);
        Assert.Equal(CrashReportSanitizer.MaxChainDepth, CrashReportSanitizer.DescribeChain(deepest).Count);

        var report = CrashReportSanitizer.BuildRemoteReport("c", DateTime.UtcNow, deepest, new Dictionary<string, object?>());
        Assert.Equal(CrashReportSanitizer.MaxRemoteReportLength + 3, report.Length);
        Assert.EndsWith("...", report);
    }

    [Fact]
    public void SanitizedExceptionCarriesOnlyRedactedText()
    {
        var sanitized = CrashReportSanitizer.Sanitize(Thrown(new ArgumentException("state=0123abcd")));
        Assert.Equal("state=[redacted]", sanitized.Message);
        Assert.Equal(typeof(ArgumentException).FullName, sanitized.OriginalTypeName);
        Assert.DoesNotContain("0123abcd", sanitized.ToString());
    }

    [Fact]
    public async Task ConsentAnswerIsSavedAndReadBack()
    {
        var consent = new AnalyticsConsent(ConsentFile);
        Assert.True(consent.IsGranted);
        bool? raised = null;
        consent.Changed += value => raised = value;

        Assert.Equal(ConsentSaveStatus.Saved, await consent.SetGrantedAsync(false));
        Assert.False(raised);
        Assert.Equal("{\"analyticsConsentGranted\":false}", File.ReadAllText(ConsentFile));
        Assert.Equal(ConsentSaveStatus.Unchanged, await consent.SetGrantedAsync(false));
        Assert.False(new AnalyticsConsent(ConsentFile).IsGranted);
    }

    [Fact]
    public async Task UnsavedAnswerIsWrittenAgainOnTheNextCall()
    {
        Directory.CreateDirectory(folder);
        var blocked = Path.Combine(folder, "not-a-folder");
        File.WriteAllText(blocked, "");
        var consent = new AnalyticsConsent(Path.Combine(blocked, AnalyticsConsent.FileName));

        Assert.Equal(ConsentSaveStatus.NotSaved, await consent.SetGrantedAsync(false));
        Assert.False(consent.IsGranted);
        Assert.False(consent.IsSaved);
        File.Delete(blocked);
        Assert.Equal(ConsentSaveStatus.Saved, await consent.SetGrantedAsync(false));
        Assert.True(consent.IsSaved);
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData("{}", true)]
    [InlineData("{\"analyticsConsentGranted\":true}", true)]
    [InlineData("{\"analyticsConsentGranted\":\"true\"}", false)]
    [InlineData("[true]", false)]
    [InlineData("{broken", false)]
    public void StoredConsentOnlyGrantsWhenAbsentOrTrue(string? json, bool granted)
    {
        Assert.Equal(granted, AnalyticsConsent.InterpretStoredAnswer(json));
    }
}
