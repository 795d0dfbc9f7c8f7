/*
 * Keeps a few Control window flags and settings in one lazily created shared instance, backed by a
 * JSON file. The first access to Instance loads the file, and read or parse failures fall back to
 * defaults. Plain property setters do not persist; DismissFleetOffer and MarkFleetIntroShown save
 * immediately, while the other properties need an explicit Save.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenbeTro.Helpers;

namespace ZenbeTro.Pages;

// Preferences of the tray-only Control window, stored as JSON in local app data.
internal sealed class ControlUiPreferences
{
    /// <summary>
    /// Lazy&lt;T&gt; with a factory runs Load at most once, even when Instance is first reached
    /// from several threads.
    /// </summary>
    private static readonly Lazy<ControlUiPreferences> instance = new(Load);
    internal static ControlUiPreferences Instance => instance.Value;
    /// <summary>
    /// Load resolves the path once, but Save resolves it on every call, so changing this after
    /// first access redirects only saves.
    /// </summary>
    internal static string? FolderOverride { get; set; }
    internal static string FilePath => Path.Combine(FolderOverride ??
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenbeTro", "control-ui.json");

    [JsonPropertyName("fleetOfferDismissed")] public bool FleetOfferDismissed { get; set; } = false;
    [JsonPropertyName("fleetIntroShown")] public bool FleetIntroShown { get; set; } = false;
    internal static event Action? FleetOfferChanged;

    internal void DismissFleetOffer()
    {
        FleetOfferDismissed = true; Save();
        // Raised after the save attempt, whether or not the write succeeded.
        FleetOfferChanged?.Invoke();
    }

    internal void MarkFleetIntroShown() { FleetIntroShown = true; Save(); }
    [JsonPropertyName("fleetStatusCollapsed")] public bool FleetStatusCollapsed { get; set; } = false;
    [JsonPropertyName("didYouKnowExpanded")] public bool? DidYouKnowExpanded { get; set; }
    [JsonPropertyName("appearance")] public string? Appearance { get; set; }
    private int chargeLimitStep = 1;

    [JsonPropertyName("chargeLimitStep")]
    public int ChargeLimitStep
    {
        get => chargeLimitStep;
        // Out-of-range values, such as 0, negatives or 15, become 1; the deserializer also goes
        // through this setter.
        set => chargeLimitStep = value is >= 1 and <= 10 ? value : 1;
    }

    private static ControlUiPreferences Load()
    {
        try
        {
            string path = FilePath;
            if (File.Exists(path))
                return JsonSerializer.Deserialize<ControlUiPreferences>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Logger("Control preferences could not be read; using defaults: ", ex);
        }
        return new();
    }

    internal void Save()
    {
        try
        {
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this));
            // Writing to a .tmp file and then moving it over the target means a failed write
            // leaves the previous file intact.
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger("Control preferences could not be saved: ", ex);
        }
    }

    private static void Logger(string message, Exception ex)
    {
        // Logging errors are swallowed so they never escape from Load or Save.
        try { LoggingHelper.Log(message + ex.Message); }
        catch { }
    }
}
