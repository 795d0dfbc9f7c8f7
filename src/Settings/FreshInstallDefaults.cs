/*
 * Works out, loads and writes the first stored profile for a device, and keeps the capability
 * fields in stored profiles up to date. Prepare picks a seed: device defaults on an upgraded
 * install, or pending page values on a fresh one. BuildProfile turns that seed into a
 * DeviceSettingsStructure. The attach and handoff paths then either read an existing genuine file
 * or create a new file from that profile. Each device file access runs inside a lock on
 * DeviceFileLock.Gate, and writes go through a uniquely named temp file that is moved or swapped
 * into place. FreshDefaultsStore keeps the page values that a fresh install adopts in the JSON
 * settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ZenbeTro.Engines;
using ZenbeTro.Engines.Scheduler;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZenbeTro.Settings
{
    // The values a first saved device profile is seeded with.
    public readonly record struct NewDeviceProfileSeed(
        bool DisableDeviceCheck,
        int AllowedChargeDrop,
        int ChargeLimit = 85,
        FreshScheduleDraft Schedule = null)
    {
        // The limit a fresh install's first profile takes when no valid pending limit exists.
        public const int FreshDefaultChargeLimit = 90;

        // The defaults a new device settings object carries.
        public static NewDeviceProfileSeed DeviceDefaults
        {
            // Each read builds a new DeviceSettingsStructure and copies its three fields, so the
            // result follows that type's own initial values, and Schedule is left null.
            get
            {
                var defaults = new DeviceSettingsStructure();
                return new NewDeviceProfileSeed(defaults.DisableDeviceCheck, defaults.AllowedChargeDrop, defaults.ChargeLimit);
            }
        }
    }

    // A charge schedule drafted before any saved profile existed.
    public sealed record FreshScheduleDraft(bool Enabled, List<DeviceSettingsStructure.ScheduleTimeStructure>[] Week)
    {
        /// <summary>
        /// Captures the scheduler flag and a copied week, so later edits to the profile's lists do
        /// not reach the draft.
        /// </summary>
        internal static FreshScheduleDraft From(DeviceSettingsStructure profile)
            => new(profile.ChargingSchedulerEnabled, CopyWeek(profile.WeekScheduleArray));

        /// <summary>
        /// Writes a fresh copy of the week onto the profile, so the profile and the draft never
        /// share list or row objects.
        /// </summary>
        internal void ApplyTo(DeviceSettingsStructure profile)
        {
            profile.ChargingSchedulerEnabled = Enabled;
            profile.WeekScheduleArray = CopyWeek(Week);
        }

        // Each day's slots are rebuilt with null rows and invalid clock times skipped.
        private static List<DeviceSettingsStructure.ScheduleTimeStructure>[] CopyWeek(
            List<DeviceSettingsStructure.ScheduleTimeStructure>[] week)
        {
            // The copy always has seven days. A null week, or one whose length is not seven, gives
            // seven empty lists; for example, a five-entry week gives seven empty days.
            var copy = new List<DeviceSettingsStructure.ScheduleTimeStructure>[7];
            for (int day = 0; day < copy.Length; day++)
            {
                // A day's rows are read only when the week has exactly seven entries. A null day
                // list becomes an empty list through the ?? fallback.
                var rows = week?.Length == copy.Length ? week[day] : null;
                copy[day] = rows?
                    .Where(row => row != null && ScheduleTimeRules.IsValidTime(row.Hour, row.Minute))
                    .Select(row => new DeviceSettingsStructure.ScheduleTimeStructure
                    {
                        Day = day, // the slot position, regardless of the row's own day
                        Content = row.Content,
                        Hour = row.Hour, Minute = row.Minute,
                        BaseLevel = row.BaseLevel, BaseLimit = row.BaseLimit,
                        Id = row.Id, OneTime = row.OneTime,
                        TopupLevel = row.TopupLevel, Active = row.Active,
                    }).ToList()
                    ?? new List<DeviceSettingsStructure.ScheduleTimeStructure>();
            }
            return copy;
        }
    }

    /// <summary>
    /// Each file read or write here runs under the DeviceFileLock.Gate lock, and the files are
    /// named by FilePath.
    /// </summary>
    public static class FirstDeviceProfileAdoption
    {
        /// <summary>
        /// Bit 4 (value 16) of the capability word; CapabilityFields reports HasPd when this bit is
        /// set.
        /// </summary>
        private const long CapaPd = 1L << 4;

        // An upgraded install keeps the device defaults; a fresh install takes the pending page values,
        // and a missing or invalid pending limit falls back to the fresh default limit.
        public static NewDeviceProfileSeed Prepare(bool freshInstall, bool? pendingDisableDeviceCheck, int? pendingAllowedChargeDrop, int? pendingChargeLimit = null, FreshScheduleDraft pendingSchedule = null)
        {
            // Read once. On a fresh install these defaults also fill any pending field that is
            // null.
            var runningDefaults = NewDeviceProfileSeed.DeviceDefaults;
            // An upgraded install ignores every pending value, including the pending schedule.
            if (!freshInstall) return runningDefaults;
            // Example: a pending 75 that passes IsValidLimit is kept, while null or a value the
            // policy rejects gives 90.
            int limit = pendingChargeLimit is { } pendingLimit
                        && OfflineChargeLimitPolicy.IsValidLimit(pendingLimit)
                ? pendingLimit
                : NewDeviceProfileSeed.FreshDefaultChargeLimit;
            // The pending schedule is passed on unchanged. BuildProfile copies it onto the profile
            // only when it is non-null.
            return new NewDeviceProfileSeed(
                pendingDisableDeviceCheck ?? runningDefaults.DisableDeviceCheck,
                pendingAllowedChargeDrop ?? runningDefaults.AllowedChargeDrop,
                limit,
                pendingSchedule);
        }

        /// <summary>
        /// The file name is the address in decimal; for example, address 255 gives "255.chg" inside
        /// the directory.
        /// </summary>
        public static string FilePath(string directory, ulong address) => Path.Combine(directory, $"{address}.chg");

        public static DeviceSettingsStructure BuildProfile(ulong address, string addressHex, NewDeviceProfileSeed seed)
        {
            var profile = new DeviceSettingsStructure
            {
                DeviceAddress = address,
                DeviceAddressHex = addressHex,
                DisableDeviceCheck = seed.DisableDeviceCheck,
                AllowedChargeDrop = seed.AllowedChargeDrop,
                ChargeLimit = seed.ChargeLimit,
            };
            // With no draft, the profile keeps the schedule fields that DeviceSettingsStructure
            // starts with.
            seed.Schedule?.ApplyTo(profile);
            return profile;
        }

        // Loads the profile under the device file gate. The seed applies only while no file exists;
        // a genuine file loads its own values, and an unreadable or non-genuine one reports not loaded.
        public static bool TryLoadForAttach(string directory, ulong address, string addressHex,
                                            NewDeviceProfileSeed seed, out DeviceSettingsStructure profile)
        {
            profile = null;
            // Address zero never gets a profile and reports not loaded.
            if (address == 0UL) return false;
            lock (DeviceFileLock.Gate)
            {
                string path = FilePath(directory, address);
                if (!File.Exists(path))
                {
                    // A missing file gives a profile built from the seed, in memory only. Nothing
                    // is written here, so the seed is applied again on each attach until a file is
                    // committed.
                    profile = BuildProfile(address, addressHex, seed);
                    return true;
                }

                string json;
                // Any read failure reports not loaded; it does not fall back to the seed.
                try { json = File.ReadAllText(path); }
                catch (Exception) { return false; }

                // Only a file that the policy classifies as Genuine for this address is
                // deserialized. Any other status leaves profile null.
                if (OfflineLocalProfilePolicy.Classify(json, address) != StoredProfileStatus.Genuine)
                    return false;

                try { profile = JsonConvert.DeserializeObject<DeviceSettingsStructure>(json); }
                catch (JsonException) { return false; }
                // A file that holds a JSON null deserializes to null and counts as not loaded.
                if (profile == null) return false;
                // The stored charging profile goes through Normalize before the caller sees it.
                profile.ChargingProfile = Engines.ChargingProfileRecorder.Normalize(profile.ChargingProfile);
                return true;
            }
        }

        // The capability fields derived from the device flag word, with the PD bit.
        public static (string DeviceType, bool HasPd) CapabilityFields(long capabilities) =>
            (capabilities.ToString(), (capabilities & CapaPd) != 0);

        // Applies a connected capability report to a settings object; true when a field actually changed.
        public static bool ApplyCapabilities(DeviceSettingsStructure settings, long capabilities, string serviceUuid)
        {
            if (settings is null) return false;
            // Example: capabilities 16 gives ("16", true), and 15 gives ("15", false), because
            // DeviceType is the decimal text of the whole word.
            var (deviceType, hasPd) = CapabilityFields(capabilities);
            // The comparison is made before the assignments, which always run. The result says
            // whether any of the three values differed.
            bool changed = settings.Capabilities != capabilities
                || settings.DeviceType != deviceType
                || settings.HasPowerDeliveryCapability != hasPd;
            settings.Capabilities = capabilities;
            settings.DeviceType = deviceType;
            settings.HasPowerDeliveryCapability = hasPd;
            // A null serviceUuid leaves the stored UUID as it is and does not count as a change.
            if (serviceUuid is not null && settings.StringServiceUUID != serviceUuid)
            {
                settings.StringServiceUUID = serviceUuid;
                changed = true;
            }
            return changed;
        }

        // Brings an existing genuine profile's stored capability fields up to date under the device file
        // gate, writing only on a real difference.
        public static bool UpdateStoredCapabilities(string directory, ulong address, long capabilities, string serviceUuid)
        {
            // Address zero, a missing file, an unreadable or non-genuine file, or JSON that will
            // not parse each return false without writing.
            if (address == 0UL) return false;
            lock (DeviceFileLock.Gate)
            {
                string path = FilePath(directory, address);
                // Only updates an existing file; a capability report never creates a profile.
                if (!File.Exists(path)) return false;

                JObject root;
                string deviceType;
                bool hasPd;
                try
                {
                    string json = File.ReadAllText(path);
                    if (OfflineLocalProfilePolicy.Classify(json, address) != StoredProfileStatus.Genuine)
                        return false;
                    // The file is edited as a JObject, so properties this method does not touch
                    // are written back as they were.
                    root = JObject.Parse(json);
                }
                catch (Exception) { return false; }
                (deviceType, hasPd) = CapabilityFields(capabilities);

                // Uses |= rather than ||, so every key is still checked and set after an earlier
                // key has changed.
                bool changed = SetIfDifferent(root, "Capabilities", new JValue(capabilities));
                changed |= SetIfDifferent(root, "DeviceType", new JValue(deviceType));
                changed |= SetIfDifferent(root, "HasPowerDeliveryCapability", new JValue(hasPd));
                if (serviceUuid is not null)
                    changed |= SetIfDifferent(root, "StringServiceUUID", new JValue(serviceUuid));

                // Returns true with no write when nothing differed. Otherwise the result is
                // whether the replacement succeeded.
                return !changed || ReplaceExisting(path, root.ToString(Formatting.Indented));
            }
        }

        // Commits the first profile only for a confirmed link address, and only when no file exists at
        // its path yet; an existing file is never overwritten.
        public static NewProfileCommitResult CommitBoundProfileAfterHandoff(string directory, DeviceSettingsStructure boundProfile, ulong confirmedLinkAddress)
        {
            if (boundProfile == null) return NewProfileCommitResult.NotConfirmed;
            ulong address = boundProfile.DeviceAddress;
            // Unless the policy accepts the confirmed link address for the profile's address,
            // nothing on disk is read or written.
            if (!OfflineLocalProfilePolicy.ShouldRecordManaged(confirmedLinkAddress, address))
                return NewProfileCommitResult.NotConfirmed;
            lock (DeviceFileLock.Gate)
            {
                // The existence check and the create both run inside the lock, so no other gate
                // holder can create the file between them.
                string path = FilePath(directory, address);
                // An existing file wins even when its contents differ from the bound profile; a
                // genuine file reports AlreadyGenuine.
                if (File.Exists(path))
                {
                    string existing;
                    try { existing = File.ReadAllText(path); }
                    catch (Exception) { return NewProfileCommitResult.NotGenuine; }
                    return OfflineLocalProfilePolicy.Classify(existing, address) == StoredProfileStatus.Genuine
                        ? NewProfileCommitResult.AlreadyGenuine
                        : NewProfileCommitResult.NotGenuine;
                }
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(boundProfile, Newtonsoft.Json.Formatting.Indented);
                // If a file appears at the path first, CreateWithoutReplacing fails instead of
                // overwriting it, and this reports WriteFailed.
                return CreateWithoutReplacing(path, json)
                    ? NewProfileCommitResult.Created
                    : NewProfileCommitResult.WriteFailed;
            }
        }

        /// <summary>
        /// Builds the profile from the seed, then takes the same path with the confirmed-address
        /// check and no overwrite.
        /// </summary>
        public static NewProfileCommitResult CommitAfterHandoff(string directory, ulong address, string addressHex,
                                          NewDeviceProfileSeed seed, ulong confirmedLinkAddress)
            => CommitBoundProfileAfterHandoff(directory, BuildProfile(address, addressHex, seed), confirmedLinkAddress);

        private static bool SetIfDifferent(JObject root, string key, JToken value)
        {
            // A missing key reads as null, which differs from any JValue passed here, so the key
            // gets added.
            if (JToken.DeepEquals(root[key], value)) return false;
            root[key] = value;
            return true;
        }

        private static bool ReplaceExisting(string path, string contents)
        {
            // The temp file sits beside the target and carries a GUID suffix, so it stays in the
            // target's directory and its name does not clash.
            string tmp = Path.Combine(Path.GetDirectoryName(path), $"{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
            try
            {
                // CreateNew fails if the temp name already exists. Flush(true) pushes the bytes to
                // disk before the swap.
                using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Encodes as UTF-8 without a byte-order mark.
                    byte[] bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(contents);
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }
                // Swaps the new content in over the existing file with no backup. A missing target
                // makes this throw, which returns false.
                File.Replace(tmp, path, destinationBackupFileName: null);
                return true;
            }
            catch (Exception) { return false; }
            finally
            {
                // After a success there is no temp file left to find; after a failure the leftover
                // is removed, and errors during that cleanup are ignored.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
            }
        }

        private static bool CreateWithoutReplacing(string path, string contents)
        {
            string directory = Path.GetDirectoryName(path);
            string tmp = Path.Combine(directory, $"{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
            try
            {
                // Creates the directory first, because a first profile may be the first file in
                // it.
                Directory.CreateDirectory(directory);
                using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(contents);
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }
                // File.Move without overwrite throws when the target already exists, so an
                // existing profile is never replaced.
                File.Move(tmp, path);
                return true;
            }
            catch (Exception) { return false; }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
            }
        }
    }

    // Stores the page defaults a fresh install's first profile adopts.
    public static class FreshDefaultsStore
    {
        /// <summary>
        /// A null manager or settings object reports WriteFailed. Only non-null values that differ
        /// from the stored offline values are collected, and they go out in one TrySetSettings
        /// call; with none collected the result is Unchanged.
        /// </summary>
        public static LocalProfileWriteOutcome SaveDeviceFields(JsonSettingsManager jsonSettings, bool? disableDeviceCheck, int? allowedChargeDrop)
        {
            var settings = jsonSettings?.Settings;
            if (settings is null) return LocalProfileWriteOutcome.WriteFailed;
            var kvs = new List<(string key, object value)>();
            if (disableDeviceCheck is { } disable && settings.OfflineDisableDeviceCheck != disable)
                kvs.Add((nameof(settings.OfflineDisableDeviceCheck), disable));
            if (allowedChargeDrop is { } drop && settings.OfflineAllowedChargeDrop != drop)
                kvs.Add((nameof(settings.OfflineAllowedChargeDrop), drop));
            if (kvs.Count == 0) return LocalProfileWriteOutcome.Unchanged;
            return jsonSettings.TrySetSettings(kvs) ? LocalProfileWriteOutcome.Changed : LocalProfileWriteOutcome.WriteFailed;
        }

        // Writes the planned page limit only when the policy reports a change.
        public static LocalProfileWriteOutcome SaveChargeLimit(JsonSettingsManager jsonSettings, LocalProfileTarget captured,
                                                               LocalProfileTarget current, int chargeLimit)
        {
            var settings = jsonSettings?.Settings;
            if (settings is null) return LocalProfileWriteOutcome.WriteFailed;
            // Given both targets, the requested limit and the stored page limit, the policy
            // returns the outcome and the value to store. Only a Changed outcome leads to a write.
            var outcome = OfflineChargeLimitPolicy.PlanFreshDefaultChargeLimit(
                captured, current, chargeLimit, settings.OfflineChargeLimit, out int? plannedPageValue);
            if (outcome != LocalProfileWriteOutcome.Changed) return outcome;
            return jsonSettings.TrySetSetting(nameof(settings.OfflineChargeLimit), plannedPageValue)
                ? LocalProfileWriteOutcome.Changed
                : LocalProfileWriteOutcome.WriteFailed;
        }
    }
}
