using ZenbeTro.Services.Firmware;
using ZenbeTro.Stubs;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>Job 18: the firmware update of the charger, server to charger.</summary>
public class FirmwareTests
{
    private const ulong Address = 0xC0FFEE000001UL;

    private static readonly SysanixDfuUpdater.Timing Fast = new()
    {
        Connect = TimeSpan.FromSeconds(5),
        Reply = TimeSpan.FromSeconds(5),
        Block = TimeSpan.FromSeconds(2),
        Restart = TimeSpan.FromSeconds(10),
        ReconnectPause = TimeSpan.FromMilliseconds(50),
        Settle = TimeSpan.Zero,
    };

    /// <summary>An OAD application image: the header (CRC, 0xFFFF, version word, length in words, CHG user id), then filler.</summary>
    private static byte[] BuildImage(char product, int version, int pages = 4)
    {
        var image = new byte[pages * OadImage.PageSize];
        new Random(version).NextBytes(image);
        image[2] = image[3] = 0xFF;
        BitConverter.GetBytes((ushort)((version << 1) | 1)).CopyTo(image, 4);
        BitConverter.GetBytes((ushort)(image.Length / 4)).CopyTo(image, 6);
        System.Text.Encoding.ASCII.GetBytes("CHG" + product).CopyTo(image, 8);
        BitConverter.GetBytes((ushort)OadCrc16.Compute(image)).CopyTo(image, 0);
        return image;
    }

    [Fact]
    public async Task NewFirmwareIsCheckedDownloadedSentToTheChargerAndReported()
    {
        using var server = new FirmwareServer();
        var offered = BuildImage('P', 21);
        server.Publish(offered, "fixes");
        using var charger = new OtaCharger(BuildImage('P', 20));
        var ota = new OtaServer(server.BaseUri.AbsoluteUri, "ZenbeTro/test");
        var mac = OtaMac.FromAddress(Address);

        var release = await ota.CheckAsync('P', 20, mac, "1.5.48", false, CancellationToken.None);
        Assert.NotNull(release);
        Assert.Equal(21, release.Version);
        var image = await ota.DownloadAsync(release, CancellationToken.None);

        var updater = new SysanixDfuUpdater(new SimOtaTransport(charger.Host, charger.Port), Fast);
        var result = await updater.UpdateAsync(Address, image, null, null, CancellationToken.None);

        Assert.Equal(21, result.Version);
        Assert.Equal(offered, charger.Image);
        Assert.False(charger.InUpdateMode);
        Assert.True(await ota.SendReportAsync(ota.ReportJson(mac, 'P', 20, release, true, "")));
        var report = Assert.Single(server.Reports);
        Assert.Equal("ok", report.GetProperty("result").GetString());
        Assert.Equal(21, report.GetProperty("to").GetInt32());
    }

    [Fact]
    public void AnOadiReplyWithPaddingAfterItsPrefixOrMoreFieldsIsRecognised()
    {
        Assert.True(OadInfo.IsReply("OK+OADI: 1,B,002B,1000,CHGP"));
        Assert.True(OadInfo.IsReply("1,B,002B,1000,CHGP,7"));
        Assert.False(OadInfo.IsReply("OK+STAT:1.50/20.00"));
    }

    [Fact]
    public async Task AFileThatDoesNotHashToTheReleaseIsRefusedBeforeTheCharger()
    {
        using var server = new FirmwareServer();
        server.Publish(BuildImage('P', 21));
        var ota = new OtaServer(server.BaseUri.AbsoluteUri);
        var release = await ota.CheckAsync('P', 20, OtaMac.FromAddress(Address), "1.5.48", false, CancellationToken.None);

        var error = await Assert.ThrowsAsync<OadException>(() => ota.DownloadAsync(release! with { Sha256 = new string('0', 64) }, CancellationToken.None));

        Assert.Equal(OadErrorKind.InvalidImage, error.Kind);
    }
}
