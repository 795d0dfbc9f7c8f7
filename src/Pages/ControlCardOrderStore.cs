using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using ZenbeTro.Helpers;

namespace ZenbeTro.Pages;

/// <summary>
/// The persisted ordering of the control tab's reorderable status cards. Storage is
/// advisory: a missing or corrupt file yields the default order and must never block
/// the control surface, so it is logged rather than thrown.
/// </summary>
internal static class ControlCardOrderStore
{
    // The cap bounds a corrupted file.
    private const int MaxNames = 64;

    internal static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZenbeTro",
        "control-card-order.json");

    /// <summary>Loads the saved order, falling back to <see cref="ControlCardSlots.Default"/>.</summary>
    internal static List<string> Load()
    {
        try
        {
            var path = FilePath;
            if (File.Exists(path))
            {
                var names = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path));
                // A JSON literal null deserializes to null rather than throwing, so it falls
                // through to the defaults below.
                if (names != null)
                {
                    // The cap is applied before normalizing, so a huge or padded file is trimmed
                    // to its first 64 entries. Unknown and duplicate names within those 64 are
                    // then dropped, and missing slots are appended.
                    return ControlCardSlots.Normalize(names.Take(MaxNames));
                }
            }
        }
        catch (Exception exception) when (exception is IOException
                                          or UnauthorizedAccessException
                                          or JsonException)
        {
            // Logging is wrapped so a failing logger cannot turn an unreadable order file into a
            // crash.
            try { LoggingHelper.Log($"Control card order could not be read; using defaults: {exception.Message}"); }
            catch { }
        }

        return ControlCardSlots.Normalize(null);
    }

    /// <summary>Writes the order atomically: a temp file moved over the destination.</summary>
    internal static void Save(IReadOnlyList<string> names)
    {
        try
        {
            var path = FilePath;
            // GetDirectoryName cannot return null here because the path always has the app folder
            // as its parent.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            // Writing to a sibling temp file and moving it over the destination means a reader
            // sees either the old file or the complete new one, never a partial write.
            File.WriteAllText(temp, JsonSerializer.Serialize(names.Take(MaxNames).ToList()));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            try { LoggingHelper.Log($"Control card order could not be saved: {exception.Message}"); }
            catch { }
        }
    }
}

/// <summary>
/// The fixed set of reorderable control status cards and their two-wide slot rules.
/// Kept WPF-free so the placement rules are unit-testable.
/// </summary>
internal static class ControlCardSlots
{
    internal const string HardwareWarning = "hardwareModeWarning";
    internal const string HardwareLimiter = "HardwareLimiterCard";
    internal const string SchedulerResume = "SchedulerResumeCard";
    internal const string SchedulerNotification = "SchedulerInfoCard";
    internal const string Charging = "ChargingStatusCard";
    internal const string Passthrough = "carPlayMode";
    internal const string ManualSwitch = "manualSwitch";
    internal const string Fleet = "FleetCard";
    internal const string Compact = "CompactStatusRow";
    internal const string SchedulerSummaryPlaceholder = "SchedulerSummaryPlaceholder";
    internal const string SchedulerSummary = "SchedulerSummaryCard";
    internal const string AllowedCharge = "AllowedChargeDropControl";

    /// <summary>
    /// The default order of the control cards, read pairwise into the two-wide layout
    /// from top to bottom.
    /// </summary>
    internal static readonly string[] Default =
    [
        HardwareWarning,
        HardwareLimiter,
        SchedulerResume,
        SchedulerNotification,
        Charging,
        Passthrough,
        ManualSwitch,
        Fleet,
        Compact,
        SchedulerSummary,
        SchedulerSummaryPlaceholder,
        AllowedCharge,
    ];

    /// <summary>
    /// Column for each visible slot, walking the order and alternating from column 0.
    /// The scheduler summary card and its placeholder take no pairing slot; the summary
    /// card takes the column of the allowed-charge control instead.
    /// </summary>
    internal static Dictionary<string, int> ResolveColumns(IReadOnlyList<string> order)
    {
        var columns = new Dictionary<string, int>(StringComparer.Ordinal);
        var slot = 0;
        foreach (var name in order)
        {
            if (name == SchedulerSummary || name == SchedulerSummaryPlaceholder)
            {
                continue;
            }

            // Columns alternate 0, 1, 0, 1 across the remaining cards. For example, the default
            // order gives the charging card (fifth counted) column 0 and the passthrough card
            // column 1.
            columns[name] = slot++ % 2;
        }

        if (order.Contains(SchedulerSummary))
        {
            // The summary card sits beside the allowed-charge control's row partner, so it copies
            // that control's column. It falls back to column 1 when that control is absent from
            // the order.
            columns[SchedulerSummary] = columns.GetValueOrDefault(AllowedCharge, 1);
        }

        return columns;
    }

    /// <summary>
    /// Historical control-card names still stored in user order files, mapped to the
    /// card name that replaced them.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal)
    {
        ["FleetPromoBanner"] = Fleet,
        ["FleetOfferCard"] = Fleet,
    };

    /// <summary>
    /// Null or empty maps to an empty string, which matches no default slot, so such names are
    /// discarded by the normalizer.
    /// </summary>
    internal static string Canonical(string? name) =>
        string.IsNullOrEmpty(name) ? string.Empty
        : Aliases.TryGetValue(name, out var canonical) ? canonical : name;

    /// <summary>
    /// Canonicalises, validates, and de-duplicates saved names, then appends any known
    /// slot the save predates so newly shipped slots surface at the end. Empty input
    /// yields the bundled default.
    /// </summary>
    internal static List<string> Normalize(IEnumerable<string>? saved)
    {
        var names = new List<string>(Default.Length);
        if (saved != null)
        {
            foreach (var name in saved)
            {
                // Blank entries are skipped, so they neither count toward the ten-name upgrade
                // checks nor hit the alias lookup.
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                var canonical = Canonical(name);
                // Names that resolve to no known slot are dropped, and duplicates keep only their
                // first position. An alias and its replacement therefore collapse into one entry.
                if (Array.IndexOf(Default, canonical) >= 0 && !names.Contains(canonical))
                {
                    names.Add(canonical);
                }
            }
        }

        // A save that predates scheduler summary support holds exactly the default
        // ten-slot order, i.e. the previous bundled static layout. Upgrade it in-place
        // next to the allowed-charge control instead of appending the card and reserved
        // placeholder to the end. A deliberately customized order keeps its position and
        // receives both slots at the end.
        if (names.Count == 10
            && !names.Contains(SchedulerSummary)
            && names.SequenceEqual(Default.Where(key => key != SchedulerSummary && key != SchedulerSummaryPlaceholder)))
        {
            return new List<string>(Default);
        }

        // Any other ten-name order without the summary card is a customized order from before the
        // reservation row. It receives the two slots in place, and only if the allowed-charge
        // control is present.
        if (names.Count == 10 && !names.Contains(SchedulerSummary))
        {
            // Other saved orders predate the reservation row. Put it one row above
            // the allowed-charge control using the nearest even slot so the
            // following columns keep their row alignment.
            var allowedIndex = names.IndexOf(AllowedCharge);
            if (allowedIndex >= 0)
            {
                // Pairs are read two per row, so an odd index is moved back to the start of its
                // row. For example, an allowed-charge control at index 7 inserts the placeholder
                // at 6 and the summary at 7, pushing that control to 8. Inserting a whole pair
                // keeps every later card in its original column.
                if (allowedIndex % 2 == 1) allowedIndex--;
                names.Insert(allowedIndex, SchedulerSummaryPlaceholder);
                names.Insert(allowedIndex + 1, SchedulerSummary);
            }
        }

        // Runs last so any known slot still missing, including both summary slots of a custom
        // order, is appended in default order. The result therefore always holds every default
        // name exactly once.
        foreach (var known in Default)
        {
            if (!names.Contains(known))
            {
                names.Add(known);
            }
        }

        return names;
    }
}
