/*
 * Defines the JSON shapes of a release manifest and its keyed installer downloads, which
 * Newtonsoft.Json maps to camelCase names through attributes. It also defines a plain result
 * object that carries the parsed versions, the selected download and the error state.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ZenbeTro.Services.Updates;

/// <summary>
/// Update manifest data model.
/// </summary>
public class UpdateManifest
{
    [JsonProperty("version")]
    public string Version { get; set; } = string.Empty;

    [JsonProperty("numericVersion")]
    public string NumericVersion { get; set; } = string.Empty;

    [JsonProperty("releaseDate")]
    public DateTime ReleaseDate { get; set; }

    [JsonProperty("mandatory")]
    public bool Mandatory { get; set; }

    [JsonProperty("releaseNotes")]
    public string ReleaseNotes { get; set; } = string.Empty;

    [JsonProperty("minimumVersion")]
    public string MinimumVersion { get; set; } = "0.0.0.0";

    /// <summary>
    /// This starts as an empty dictionary, so a manifest without "downloads" yields no entries
    /// rather than a null map.
    /// </summary>
    [JsonProperty("downloads")]
    public Dictionary<string, DownloadInfo> Downloads { get; set; } = new();
}

/// <summary>
/// Download info for installer.
/// </summary>
public class DownloadInfo
{
    [JsonProperty("fileId")]
    public string FileId { get; set; } = string.Empty;

    [JsonProperty("url")]
    public string Url { get; set; } = string.Empty;

    [JsonProperty("fileName")]
    public string FileName { get; set; } = string.Empty;

    [JsonProperty("fileSize")]
    public long FileSize { get; set; }

    [JsonProperty("sha256")]
    public string Sha256 { get; set; } = string.Empty;
}

/// <summary>
/// Result of checking for updates.
/// </summary>
public class UpdateCheckResult
{
    /// <summary>
    /// Success and UpdateAvailable are set separately, and the nullable members stay null unless a
    /// caller assigns them.
    /// </summary>
    public bool UpdateAvailable { get; set; }
    public Version? CurrentVersion { get; set; }
    public Version? LatestVersion { get; set; }
    public UpdateManifest? Manifest { get; set; }
    public DownloadInfo? PlatformDownload { get; set; }
    public string? ErrorMessage { get; set; }
    public bool Success { get; set; }
}
