/*
 * Checks and plans offline charge-limit edits for a stored device profile, but writes nothing
 * itself. PlanChargeLimitWrite classifies the stored JSON and parses it twice, once as a raw
 * JObject and once as a typed model. It uses FindNextActiveRow to pick the schedule row due
 * soonest. It then rewrites the root limit, that row's base limit, or both inside the raw tree, so
 * untouched fields survive reserialization. Fresh-default edits go through Refusal and only
 * compute a new saved value. OfflineDropRowRules builds a drop row from either the queued value or
 * the stored one.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZenbeTro.Engines;
using ZenbeTro.Engines.Scheduler;

namespace ZenbeTro.Settings;

public static class OfflineChargeLimitPolicy
{
    public const string ChargeLimitKey = "ChargeLimit";
    public const string WeekScheduleKey = "WeekScheduleArray";
    public const string BaseLimitKey = "BaseLimit";

    public const int MinChargeLimit = 0;
    public const int MaxChargeLimit = 100;

    /// <summary>
    /// Both bounds are inclusive: 0 and 100 pass, while -1 and 101 fail.
    /// </summary>
    public static bool IsValidLimit(int limit) => limit >= MinChargeLimit && limit <= MaxChargeLimit;

    /// <summary>
    /// The checks run in a fixed order, so an out-of-range limit reports OutOfRange even when the
    /// target is also stale or from the wrong source. A null result means the edit may proceed.
    /// </summary>
    public static LocalProfileWriteOutcome? Refusal(LocalProfileTarget captured, LocalProfileTarget current,
        LocalProfileSource requiredSource, int chargeLimit)
    {
        if (!IsValidLimit(chargeLimit)) return LocalProfileWriteOutcome.OutOfRange;
        if (captured.Source != requiredSource) return LocalProfileWriteOutcome.NotEditable;
        if (!OfflineLocalProfilePolicy.SameEditTarget(captured, current)) return LocalProfileWriteOutcome.Stale;
        return null;
    }

    /// <summary>
    /// Returns the day and list position of the active row whose next weekly occurrence after now
    /// is earliest. Returns null when no row qualifies.
    /// </summary>
    public static (int Day, int Index)? FindNextActiveRow(IReadOnlyList<List<DeviceSettingsStructure.ScheduleTimeStructure>>? week,
        DateTime now)
    {
        if (week is null) return null;
        (int Day, int Index)? best = null;
        var bestTime = default(DateTime);
        // Only the first seven day lists are read, and any extra entries are ignored. A shorter
        // week simply has fewer days.
        var dayCount = Math.Min(7, week.Count);
        for (var day = 0; day < dayCount; day++)
        {
            var list = week[day];
            if (list is null) continue;
            for (var i = 0; i < list.Count; i++)
            {
                var row = list[i];
                // Null rows, inactive rows and rows with an invalid hour or minute are skipped
                // instead of failing the search.
                if (row is null || !row.Active) continue;
                if (!ScheduleTimeRules.IsValidTime(row.Hour, row.Minute)) continue;
                var candidate = DesktopChargingPolicy.NextWeeklyOccurrence(now, day,
                    row.Hour, row.Minute, 0);
                // The comparison is strictly less-than, so on a tie the first row found is kept:
                // the lowest day wins, then the lowest index.
                if (best is null || candidate < bestTime)
                {
                    best = (day, i);
                    bestTime = candidate;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// updatedJson is non-null only when the result is Changed.
    /// </summary>
    public static LocalProfileWriteOutcome PlanChargeLimitWrite(string? json, ulong address, int chargeLimit,
        DateTime now, out string? updatedJson)
    {
        updatedJson = null;
        if (!IsValidLimit(chargeLimit)) return LocalProfileWriteOutcome.OutOfRange;

        // Classification runs before parsing. A profile for another address returns Mismatched,
        // and anything else that is not Genuine returns Corrupt.
        var status = OfflineLocalProfilePolicy.Classify(json, address);
        if (status == StoredProfileStatus.Mismatched) return LocalProfileWriteOutcome.Mismatched;
        if (status != StoredProfileStatus.Genuine) return LocalProfileWriteOutcome.Corrupt;

        JObject root;
        DeviceSettingsStructure model;
        try
        {
            root = JObject.Parse(json!);
            if (!OfflineLocalProfilePolicy.HasValidTypedFields(root)) return LocalProfileWriteOutcome.Corrupt;
            // The typed model is used only to read schedule values. The raw root is the tree that
            // gets edited and reserialized.
            model = root.ToObject<DeviceSettingsStructure>()!;
        }
        catch (Exception)
        {
            return LocalProfileWriteOutcome.Corrupt;
        }

        var rootCharge = root[ChargeLimitKey];
        // A ChargeLimit that is present but not an int makes the file Corrupt, rather than being
        // overwritten.
        if (rootCharge is not null && !OfflineLocalProfilePolicy.IsInt32(rootCharge))
            return LocalProfileWriteOutcome.Corrupt;
        // The root value is rewritten only when the key is missing or holds a different number.
        var overrideRoot = rootCharge is null || !OfflineLocalProfilePolicy.IsInt32(rootCharge) ||
                           rootCharge.Value<int>() != chargeLimit;

        JObject? row = null;
        var overrideRow = false;
        var next = FindNextActiveRow(model?.WeekScheduleArray, now);
        if (next is not null)
        {
            var (day, index) = next.Value;
            row = ResolveRow(root, day, index);
            if (row is null) return LocalProfileWriteOutcome.Corrupt;
            var baseLimit = row[BaseLimitKey];
            var absent = baseLimit is null || baseLimit.Type == JTokenType.Null;
            if (!absent && !OfflineLocalProfilePolicy.IsInt32(baseLimit!)) return LocalProfileWriteOutcome.Corrupt;
            // The row's BaseLimit is set only when the new limit is below that row's TopupLevel.
            // For example, with TopupLevel 90, BaseLimit absent and chargeLimit 80, overrideRow is
            // true. If BaseLimit is already 80, or TopupLevel is 70, it stays false.
            overrideRow = chargeLimit < model!.WeekScheduleArray![day]![index].TopupLevel &&
                          (absent || baseLimit!.Value<int>() != chargeLimit);
        }

        // When neither value needs rewriting, the result is Unchanged and updatedJson stays null.
        if (!overrideRoot && !overrideRow) return LocalProfileWriteOutcome.Unchanged;

        if (overrideRoot) root[ChargeLimitKey] = new JValue(chargeLimit);
        if (overrideRow) row![BaseLimitKey] = new JValue(chargeLimit);

        updatedJson = root.ToString(Formatting.Indented);
        return LocalProfileWriteOutcome.Changed;
    }

    /// <summary>
    /// Applies only to targets whose source is FreshDefaults. The new limit is compared against the
    /// effective saved value, and the caller stores newSavedChargeLimit when the result is Changed.
    /// </summary>
    public static LocalProfileWriteOutcome PlanFreshDefaultChargeLimit(LocalProfileTarget captured,
        LocalProfileTarget current, int chargeLimit, int? savedChargeLimit, out int? newSavedChargeLimit)
    {
        newSavedChargeLimit = null;
        var refusal = Refusal(captured, current, LocalProfileSource.FreshDefaults, chargeLimit);
        if (refusal is not null) return refusal.Value;
        // A missing or out-of-range saved value falls back to the seed default. For example, a
        // saved 150 is compared as if it were the default.
        var storedChargeLimit = savedChargeLimit is { } stored && IsValidLimit(stored)
            ? stored
            : NewDeviceProfileSeed.FreshDefaultChargeLimit;
        if (storedChargeLimit == chargeLimit) return LocalProfileWriteOutcome.Unchanged;
        newSavedChargeLimit = chargeLimit;
        return LocalProfileWriteOutcome.Changed;
    }

    /// <summary>
    /// Walks the raw JSON to the same day and index that the typed model produced. Any mismatch in
    /// shape or bounds returns null, which the caller reports as Corrupt.
    /// </summary>
    private static JObject? ResolveRow(JObject root, int day, int index)
    {
        if (root[WeekScheduleKey] is not JArray week || day >= week.Count) return null;
        if (week[day] is not JArray dayList || index >= dayList.Count) return null;
        return dayList[index] as JObject;
    }
}

/// <summary>
/// Holds the drop value and the maximum that Reread picks, together with the target and link
/// generation they were read under.
/// </summary>
public readonly record struct OfflineDropRow(LocalProfileTarget Target, int Stored, int RawMaximum,
    long LinkGeneration);

/// Builds the drop row from the queued value, else the stored one, with the maximum the ceiling allows.
public static class OfflineDropRowRules
{
    public static OfflineDropRow Reread(LocalProfileTarget target, int diskDrop, int? ceilingLimit,
        long linkGeneration, int? queuedDrop) => new(target, queuedDrop ?? diskDrop,
        AllowedChargeDropPolicy.ControlMaximumFor(ceilingLimit), linkGeneration);
}
