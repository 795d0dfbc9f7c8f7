/*
 * Connects offline settings stored in the JSON app settings to device profile creation in the
 * settings manager. PrepareNewDeviceSeed derives the seed for a new device's first profile from
 * the stored offline values. SaveFreshDefaultChargeLimit forwards fresh-default limit edits.
 * CommitAfterHandoff commits a bound profile once a link is confirmed, and on success records the
 * device as the last managed one.
 */
using System;
using ZenbeTro.Helpers;
using ZenbeTro.Settings.Structures;

namespace ZenbeTro.Settings;

internal static class OfflineLocalProfileAdoption
{
    public static NewDeviceProfileSeed PrepareNewDeviceSeed(SettingsManager settingsManager,
        JsonSettingsManager jsonSettings)
    {
        // The null-conditional also covers a null jsonSettings. Either that or a null manager
        // falls back to DeviceDefaults.
        var jsonSettingsCache = jsonSettings?.Settings;
        if (settingsManager is null || jsonSettingsCache is null) return NewDeviceProfileSeed.DeviceDefaults;
        // Whether fresh defaults apply depends on the last managed address and on whether any
        // profile exists. The four offline values are passed regardless, and Prepare decides.
        return FirstDeviceProfileAdoption.Prepare(
            OfflineLocalProfilePolicy.ShouldSeedFreshDefaults(jsonSettingsCache.LastManagedDeviceAddress,
                    settingsManager.HasAnyDeviceProfile()),
            jsonSettingsCache.OfflineDisableDeviceCheck,
            jsonSettingsCache.OfflineAllowedChargeDrop,
            jsonSettingsCache.OfflineChargeLimit,
            jsonSettingsCache.OfflineSchedule);
    }

    public static LocalProfileWriteOutcome SaveFreshDefaultChargeLimit(JsonSettingsManager jsonSettings,
        LocalProfileTarget captured, LocalProfileTarget current, int chargeLimit) =>
        FreshDefaultsStore.SaveChargeLimit(jsonSettings, captured, current, chargeLimit);

    public static NewProfileCommitResult CommitAfterHandoff(
        SettingsManager settingsManager,
        JsonSettingsManager jsonSettings,
        DeviceSettingsStructure boundProfile,
        ulong confirmedLinkAddress,
        ulong attemptedAddress)
    {
        if (settingsManager is null || jsonSettings is null) return NewProfileCommitResult.NotConfirmed;
        // The profile must be bound to the attempted address; otherwise nothing is committed.
        if (boundProfile is null || boundProfile.DeviceAddress != attemptedAddress)
            return NewProfileCommitResult.NotConfirmed;

        // The commit uses the confirmed link address, while the record below uses the attempted
        // address.
        var outcome = settingsManager.CommitBoundProfileAfterHandoff(boundProfile, confirmedLinkAddress);
        switch (outcome)
        {
            case NewProfileCommitResult.Created:
                LoggingHelper.Log("New device profile created on confirmed handoff");
                // Created falls through, so newly created and already genuine profiles are both
                // recorded as managed.
                goto case NewProfileCommitResult.AlreadyGenuine;
            case NewProfileCommitResult.AlreadyGenuine:
                // A failure to record is only logged. The commit result is still returned
                // unchanged.
                if (!jsonSettings.TryRecordManagedConnection(attemptedAddress, DateTimeOffset.UtcNow))
                {
                    LoggingHelper.Log(
                        "Last managed device could not be saved to app settings; offline edits stay read-only until the next attach");
                    return outcome;
                }
                LoggingHelper.Log("Last managed device recorded for offline settings");
                return outcome;
            // NotGenuine and WriteFailed skip recording, so this device does not become the last
            // managed one.
            case NewProfileCommitResult.NotGenuine:
                LoggingHelper.Log(
                    "Device profile exists but is not genuine for this device; left untouched, not recorded as managed");
                return outcome;
            case NewProfileCommitResult.WriteFailed:
                LoggingHelper.Log("New device profile could not be created; not recorded as managed");
                return outcome;
            // Any other outcome is returned as-is, without logging or recording.
            default:
                return outcome;
        }
    }
}
