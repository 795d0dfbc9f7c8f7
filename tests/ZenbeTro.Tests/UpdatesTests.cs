using System.IO;
using ZenbeTro.Services.Updates;
using ZenbeTro.Stubs;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>Job 21: the app update, found in the feed and downloaded with its hash checked.</summary>
public sealed class UpdatesTests : IDisposable
{
    private readonly UpdateFeed feed = new();
    private readonly InstallerUpdateService service;

    public UpdatesTests()
    {
        // The handler follows no redirects, as the program's own does.
        service = new InstallerUpdateService(
            new HttpClient(new LoopbackRewrite(feed.Port, new HttpClientHandler { AllowAutoRedirect = false })),
            new Uri(Constants.UpdateManifestUrl));
        var installer = new byte[300_000];
        new Random(21).NextBytes(installer);
        feed.Publish("9.1.0", InstallerUpdateService.Architecture, installer);
    }

    [Fact]
    public async Task ANewerVersionIsFoundAndItsInstallerPassesTheHashBeforeTheSignatureCheck()
    {
        var result = await service.CheckAsync(CancellationToken.None);

        Assert.True(result.UpdateAvailable);
        Assert.Equal(new Version(9, 1, 0, 0), result.LatestVersion);
        // Length and SHA-256 pass; what stops it here is the Windows signature check that follows.
        var error = await Assert.ThrowsAnyAsync<Exception>(() =>
            service.DownloadAsync(result.PlatformDownload!, result.LatestVersion!, null, CancellationToken.None));
        Assert.Contains(nameof(InstallerTrust) + "." + nameof(InstallerTrust.Verify), error.StackTrace);
    }

    [Fact]
    public async Task AnInstallerThatDoesNotHashToTheManifestIsRefused()
    {
        var result = await service.CheckAsync(CancellationToken.None);
        result.PlatformDownload!.Sha256 = new string('0', 64);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            service.DownloadAsync(result.PlatformDownload, result.LatestVersion!, null, CancellationToken.None));

        Assert.Contains("digest", error.Message);
    }

    public void Dispose()
    {
        service.Dispose();
        feed.Dispose();
    }
}
