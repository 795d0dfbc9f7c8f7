/*
 * Holds the rules for the scheduler's timed pause. It reads whether a stored pause is still in
 * force, plans a guarded JSON rewrite of the stored profile that sets or clears the pause, and
 * checks whether a timer still owns its arm. PlanPauseWrite works as a compare-and-set: it returns
 * new text through its out parameter only when the stored pause equals the expected value and
 * something actually changed.
 */
using ZenbeTro.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace ZenbeTro.Engines;

/// <summary>Pure rules for timed skip-next arms.</summary>
internal static class SchedulerSkipRules
{
    /// <summary>Returns an active pause, ignoring expired, stale, or invalid state.</summary>
    internal static DateTime? ActivePause(DeviceSettingsStructure profile, ulong address, DateTime now)
    {
        // An address of 0, a profile for another device, or a disabled scheduler all mean there is
        // no pause.
        if (address == 0 ||
            profile == null ||
            profile.DeviceAddress != address ||
            !profile.ChargingSchedulerEnabled)
        {
            return null;
        }

        var pause = profile.SchedulerPauseUntil;
        if (pause == null)
        {
            return null;
        }
        // Only UTC values count, and a pause at or before now has expired.
        if (pause.Value.Kind != DateTimeKind.Utc || pause.Value <= now)
        {
            return null;
        }
        return pause.Value;
    }

    /// <summary>Plans one atomic local rewrite for a guarded pause transition.</summary>
    internal static LocalProfileWriteOutcome PlanPauseWrite(
        string json,
        ulong address,
        DateTime? expected,
        DateTime? pause,
        bool clearOneTimePins,
        out string updated)
    {
        updated = null;
        if (OfflineLocalProfilePolicy.Classify(json, address) != StoredProfileStatus.Genuine)
        {
            return LocalProfileWriteOutcome.Corrupt;
        }
        try
        {
            var root = JObject.Parse(json);
            const string name = nameof(DeviceSettingsStructure.SchedulerPauseUntil);
            var current = root[name] == null ? (DateTime?)null : root[name].ToObject<DateTime?>();
            // A stored value that differs from the expected one returns Stale, and updated stays
            // null.
            if (current != expected)
            {
                return LocalProfileWriteOutcome.Stale;
            }
            var changed = current != pause;
            if (changed)
            {
                root[name] = pause == null ? JValue.CreateNull() : new JValue(pause.Value);
            }
            if (clearOneTimePins &&
                root["WeekScheduleArray"] is JArray week)
            {
                foreach (var day in week.Children<JArray>())
                {
                    foreach (var meta in day.Children<JObject>())
                    {
                        var engaged = meta.Property("EngagedOccurrence");
                        // An entry is reset only when its OneTime is a JSON true and its
                        // EngagedOccurrence is present and non-null. Clearing a pin counts as a
                        // change even when the pause itself is unchanged.
                        if (meta["OneTime"] is JValue oneTime &&
                            oneTime.Type == JTokenType.Boolean && oneTime.Value<bool>() &&
                            engaged != null && engaged.Value.Type != JTokenType.Null)
                        {
                            engaged.Value = JValue.CreateNull();
                            changed = true;
                        }
                    }
                }
            }
            // For example, writing the same pause with no pins to clear returns Unchanged and
            // leaves updated null.
            if (!changed)
            {
                return LocalProfileWriteOutcome.Unchanged;
            }
            updated = root.ToString(Formatting.Indented);
            return LocalProfileWriteOutcome.Changed;
        }
        catch (Exception e) when (e is JsonException or FormatException or InvalidCastException)
        {
            // Parse and conversion failures map to Corrupt, the same outcome as a failed
            // classification.
            return LocalProfileWriteOutcome.Corrupt;
        }
    }

    /// <summary>Returns whether the timer still owns its exact arm token.</summary>
    internal static bool MayExpire(SkipArm armed, SkipArm? active) => active == armed;
}
