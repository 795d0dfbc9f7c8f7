using System.Security.Cryptography;

namespace ZenbeTro.Stubs;

/// <summary>
/// Stands in for the app's update feed that InstallerUpdateService reads: the version manifest at
/// <c>https://vendor.example/updates/version-manifest.json</c> (Constants.UpdateManifestUrl) and
/// the installers it lists on <c>https://updates.vendor-site.example/</c>. It keeps the releases
/// published to it and lists the newest. The program accepts only those https hosts, so a test
/// reaches this through a handler that rewrites each request to the loopback port.
/// </summary>
public sealed class UpdateFeed : LoopbackHttpServer
{
    public const string ManifestPath = "/updates/version-manifest.json";
    public const string InstallerOrigin = "https://updates.vendor-site.example";

    private readonly List<Release> releases = new();

    /// <summary>A published version with one installer per Windows architecture (x64, x86, arm64).</summary>
    public sealed record Release(Version Version, DateTime Date, bool Mandatory, string Notes, Dictionary<string, byte[]> Installers);

    /// <summary>Publishes the installer of a version for one architecture.</summary>
    public void Publish(string version, string architecture, byte[] installer, bool mandatory = false, string notes = "")
    {
        lock (Gate)
        {
            var v = Version.Parse(version);
            var release = releases.FirstOrDefault(r => r.Version == v);
            if (release is null)
                releases.Add(release = new Release(v, DateTime.UtcNow, mandatory, notes, new()));
            release.Installers[architecture] = (byte[])installer.Clone();
        }
    }

    private static string InstallerPath(Version version, string architecture) => $"/downloads/{version}/{architecture}/ZenbeTro-Setup.exe";

    protected override Response Handle(Request request)
    {
        if (request.Method != "GET") return NotFound();
        var newest = releases.OrderByDescending(r => r.Version).FirstOrDefault();
        if (request.Path == ManifestPath)
        {
            // Nothing published yet: the feed isn't there.
            if (newest is null) return NotFound();
            return JsonAnswer(200, new
            {
                version = newest.Version.ToString(),
                numericVersion = newest.Version.ToString(),
                releaseDate = newest.Date,
                mandatory = newest.Mandatory,
                releaseNotes = newest.Notes,
                minimumVersion = "0.0.0.0",
                downloads = newest.Installers.ToDictionary(i => i.Key, i => new
                {
                    fileId = "",
                    url = InstallerOrigin + InstallerPath(newest.Version, i.Key),
                    fileName = "ZenbeTro-Setup.exe",
                    fileSize = i.Value.LongLength,
                    sha256 = Convert.ToHexString(SHA256.HashData(i.Value)).ToLowerInvariant(),
                }),
            });
        }
        foreach (var release in releases)
            foreach (var (architecture, installer) in release.Installers)
                if (request.Path == InstallerPath(release.Version, architecture))
                    return new Response(200, installer, "application/octet-stream");
        return NotFound();
    }
}
