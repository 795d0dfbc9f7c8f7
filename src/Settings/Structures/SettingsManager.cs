/*
 * Keeps one general settings record and one settings record per device as indented JSON files in a
 * single directory, each device file named by its decimal address plus a fixed extension. Every
 * device read and write takes the static lock shared with DeviceFileLock.Gate. Most device writes
 * first write a temporary file and then replace the real one. Several writers patch the raw JSON
 * instead of round-tripping through DeviceSettingsStructure so that fields the type lacks survive,
 * and many first check that the stored value still matches the caller's snapshot before writing.
 * Full saves through TrySaveSettings take the stored pause, profile revision and power profiles in
 * place of the caller's copies, and loads fall back to a new default object when a file is
 * missing, empty or fails deserialization.
 */
using ZenbeTro.Engines;
using ZenbeTro.Engines.Scheduler;
using ZenbeTro.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using static ZenbeTro.DeviceSettingsStructure;

namespace ZenbeTro.Settings.Structures
{
    /// <summary>
    /// Instances differ only by their directory; every instance locks the same static gate, so two
    /// managers on the same directory still serialize their file access.
    /// </summary>
    public class SettingsManager
    {
        /// <summary>
        /// Holds the same object as DeviceFileLock.Gate, so these methods also exclude any code
        /// that locks that gate. C# lock is reentrant, so a method that already holds it can call
        /// another method that locks it again.
        /// </summary>
        private static readonly object FileLock = DeviceFileLock.Gate;
        /// <summary>
        /// Used both to build each path and as the search pattern when enumerating device files.
        /// </summary>
        private const string fileExtension = ".chg";
        private const string directoryName = "SysanixSettings";
        private const string generalSettingsFileName = "general";

        /// <summary>
        /// Root of every path built by GetSettingsFilePath: this directory plus the name plus the
        /// extension.
        /// </summary>
        private readonly string settingsDirectory;

        public string SettingsDirectory => settingsDirectory;

        /// <summary>
        /// The override value wins when it is non-null; otherwise files live in the user's
        /// ApplicationData folder under directoryName.
        /// </summary>
        public static string DefaultSettingsDirectory =>
            SettingsDirectoryOverrides.Read("ZenbeTro.Test.DeviceSettingsDirectory")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), directoryName);

        public SettingsManager()
            : this(DefaultSettingsDirectory)
        {
        }

        /// <summary>
        /// Throws on a null directory, creates the directory if needed, and writes a default
        /// general file only when none exists, so an existing general file is never overwritten
        /// here.
        /// </summary>
        public SettingsManager(string settingsDirectory)
        {
            this.settingsDirectory = settingsDirectory ?? throw new ArgumentNullException(nameof(settingsDirectory));
            string generalPath = GetSettingsFilePath(generalSettingsFileName);
            // The general file sits directly in settingsDirectory, so this is the settings
            // directory itself.
            string directoryPath = Path.GetDirectoryName(generalPath);

            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
            if (!File.Exists(generalPath))
            {
                var generalSettings = new GeneralSettings();
                // Goes through the generic writer, which writes the file in place rather than
                // through a temporary file.
                SaveSettings(generalSettings);
            }
        }

        /// <summary>
        /// Saves a device settings object.
        /// </summary>
        public void SaveSettings(DeviceSettingsStructure settings) => TrySaveSettings(settings);

        /// <summary>
        /// Saves settings while preserving the stored scheduler pause, profile
        /// revision and power profiles, so a stale editor snapshot does not
        /// overwrite them.
        /// </summary>
        public bool TrySaveSettings(DeviceSettingsStructure settings)
        {
            if (settings == null)
            {
                LoggingHelper.Log("Settings object is null, nothing to save.");
                return false;
            }

            // The file name is the address in decimal, e.g. address 0x1A2B becomes "6699.chg".
            string filePath = GetSettingsFilePath(settings.DeviceAddress);
            // Reading the stored values, merging and writing all happen under one lock, so no
            // other writer can change the file between the read and the write.
            lock (FileLock)
            {
                // Null when the file is missing, unreadable or has no profile node; MergeStored
                // and Normalize then receive null.
                Dictionary<int, ChargingProfileSample> stored = ReadStoredChargingProfile(filePath);
                // Starts as the caller's revision and stays so only when no file exists yet.
                long revision = settings.ChargingProfileRevision;
                List<ExternalPowerProfile> storedPowerProfiles = null;
                int storedCurrentPowerProfile = 0;
                bool readPowerProfiles = false;
                // Keep the newest stored pause instead of the editor's copy.
                DateTime? pauseUntil = settings.SchedulerPauseUntil;
                if (File.Exists(filePath))
                {
                    try
                    {
                        // Malformed JSON or a failing conversion of an existing file lands in the
                        // catch below and aborts the save without writing.
                        var raw = JObject.Parse(File.ReadAllText(filePath));
                        // When the file exists its value always replaces the caller's, and a
                        // missing key yields null, so only a brand-new file takes the caller's
                        // pause.
                        pauseUntil = raw["SchedulerPauseUntil"]?.ToObject<DateTime?>();
                        // A missing key reads as 0. When this stored revision equals the caller's,
                        // the caller's diagram is merged into the stored samples; otherwise the
                        // caller's diagram is dropped and only the normalized stored samples are
                        // kept. For example, a reset that moved the stored revision to 5 while the
                        // editor still holds 4 makes the editor's profile vanish from this save.
                        revision = raw["ChargingProfileRevision"]?.Value<long>() ?? 0;
                        // Preserve the stored power profiles instead of the editor's
                        // snapshot. Malformed existing metadata aborts the write
                        // rather than being replaced implicitly.
                        if (raw.TryGetValue(nameof(DeviceSettingsStructure.DevicePowerProfiles), out JToken profileToken))
                        {
                            // An explicit JSON null becomes an empty list. When the key is absent,
                            // readPowerProfiles stays false and the caller's own profiles are
                            // written instead.
                            storedPowerProfiles = profileToken.Type == JTokenType.Null ? new List<ExternalPowerProfile>()
                                : profileToken.ToObject<List<ExternalPowerProfile>>();
                            if (storedPowerProfiles == null)
                            {
                                // Returning from inside the lock releases it; nothing has been
                                // written or changed on the settings object yet.
                                return false;
                            }
                            // Read only when the profiles key exists; a missing selection becomes
                            // 0.
                            storedCurrentPowerProfile = raw["CurrentPowerProfile"]?.Value<int>() ?? 0;
                            readPowerProfiles = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper.Log("Stored power profiles unreadable, settings left unchanged: " + ex.Message);
                        return false;
                    }
                }
                // The editor can replace the edited diagram, but samples already
                // persisted by active profiling must stay durable and unchanged.
                var mergedProfile = revision == settings.ChargingProfileRevision
                    ? ChargingProfileRecorder.MergeStored(stored, settings.ChargingProfile)
                    : ChargingProfileRecorder.Normalize(stored);

                // Remember the caller's values so a failed write leaves the
                // settings object as it was.
                var originalProfile = settings.ChargingProfile;
                var originalRevision = settings.ChargingProfileRevision;
                var originalPowerProfiles = settings.DevicePowerProfiles;
                var originalCurrentPowerProfile = settings.CurrentPowerProfile;
                var originalPause = settings.SchedulerPauseUntil;
                // The caller's object is changed in place, so after a successful save it holds the
                // stored pause, revision, power profiles and merged diagram rather than its own
                // edits.
                settings.ChargingProfile = mergedProfile;
                settings.SchedulerPauseUntil = pauseUntil;
                settings.ChargingProfileRevision = revision;
                // Without a stored profiles key, the caller's power profiles and selection are
                // written unchanged.
                if (readPowerProfiles)
                {
                    settings.DevicePowerProfiles = storedPowerProfiles;
                    settings.CurrentPowerProfile = storedCurrentPowerProfile;
                }
                // Serializes the typed object as a whole, so JSON fields that
                // DeviceSettingsStructure does not declare are not carried over from the stored
                // file.
                bool saved = WriteDeviceFile(settings, filePath);
                if (!saved)
                {
                    // Undoes every substitution made above so a failed write leaves the caller's
                    // object exactly as it was passed in.
                    settings.ChargingProfile = originalProfile;
                    settings.ChargingProfileRevision = originalRevision;
                    settings.DevicePowerProfiles = originalPowerProfiles;
                    settings.CurrentPowerProfile = originalCurrentPowerProfile;
                    settings.SchedulerPauseUntil = originalPause;
                }
                return saved;
            }
        }

        /// <summary>
        /// Reads the stored power profiles together with their raw token for a
        /// later equality check. This never creates a settings file.
        /// </summary>
        internal bool TryReadPowerProfiles(ulong deviceAddress, out JToken expectedProfiles,
            out int selected, out List<ExternalPowerProfile> profiles)
        {
            // The outs are cleared first, so every false return leaves them null or 0.
            expectedProfiles = null;
            selected = 0;
            profiles = null;
            // Address 0 is rejected before touching the disk.
            if (deviceAddress == 0)
            {
                return false;
            }
            lock (FileLock)
            {
                try
                {
                    string filePath = GetSettingsFilePath(deviceAddress);
                    if (!File.Exists(filePath))
                    {
                        return false;
                    }
                    // Parse and conversion errors are caught below and reported as false.
                    var raw = JObject.Parse(File.ReadAllText(filePath));
                    var token = raw[nameof(DeviceSettingsStructure.DevicePowerProfiles)];
                    // Unlike TrySaveSettings, an absent key here counts the same as an explicit
                    // null: an empty list.
                    var loaded = token == null || token.Type == JTokenType.Null
                        ? new List<ExternalPowerProfile>()
                        : token.ToObject<List<ExternalPowerProfile>>();
                    if (loaded == null)
                    {
                        return false;
                    }
                    int current = raw["CurrentPowerProfile"]?.Value<int>() ?? 0;
                    // A deep copy of the raw token, or null when the key is absent, kept as the
                    // exact snapshot that TrySavePowerProfiles later compares against the file.
                    expectedProfiles = token?.DeepClone();
                    selected = current;
                    profiles = loaded;
                    return true;
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log("Power profiles could not be read: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Applies power-profile metadata only if this exact value and selection
        /// are still stored; otherwise nothing is written.
        /// </summary>
        internal bool TrySavePowerProfiles(ulong deviceAddress, JToken expectedProfiles,
            int expectedSelection, List<ExternalPowerProfile> profiles, int selected)
        {
            // The && binds tighter than ||. Selection 0 is accepted even for an empty list, while
            // a positive selection must index a non-null entry: with 2 profiles, selected 1 passes
            // and selected 2 is refused.
            if (deviceAddress == 0 || profiles == null || selected < 0
                || selected > 0 && (selected >= profiles.Count || profiles[selected] == null))
            {
                return false;
            }
            string filePath = GetSettingsFilePath(deviceAddress);
            lock (FileLock)
            {
                try
                {
                    if (!File.Exists(filePath))
                    {
                        return false;
                    }
                    var raw = JObject.Parse(File.ReadAllText(filePath));
                    // Compare-and-swap against the snapshot from TryReadPowerProfiles: DeepEquals
                    // treats two nulls as equal, so a snapshot taken while the key was absent
                    // still matches a file that lacks it, and a missing selection compares as 0.
                    if (!JToken.DeepEquals(raw[nameof(DeviceSettingsStructure.DevicePowerProfiles)], expectedProfiles)
                        || (raw["CurrentPowerProfile"]?.Value<int>() ?? 0) != expectedSelection)
                    {
                        return false;
                    }
                    // Only these two nodes of the raw document change; every other field,
                    // including ones the settings type does not know, is written back untouched.
                    raw[nameof(DeviceSettingsStructure.DevicePowerProfiles)] = JToken.FromObject(profiles);
                    raw[nameof(DeviceSettingsStructure.CurrentPowerProfile)] = selected;
                    // WriteFileAtomically catches its own errors and reports them as false, so a
                    // failed write leaves the stored file as it was.
                    return WriteFileAtomically(filePath, raw.ToString(Formatting.Indented));
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log("Power profiles not saved, stored file left unchanged: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Applies a weekly schedule edit to the stored file, revalidated
        /// against the schedule state the editor expected.
        /// </summary>
        internal bool TrySaveSchedule(DeviceSettingsStructure edited, bool expectedEnabled, JToken expectedWeek)
        {
            // Address 0 is refused before any file access.
            if (edited.DeviceAddress == 0)
            {
                return false;
            }
            lock (FileLock)
            {
                // The plan delegate receives the stored JSON and produces the replacement text;
                // both Changed and Unchanged count as success, and any other outcome returns
                // false.
                var write = OfflineDeviceFileReplace.ReplaceWithPlan(GetSettingsFilePath(edited.DeviceAddress),
                    (string json, out string updated) => ScheduleEditRevalidation.PlanStoredScheduleWrite(
                        json, edited, expectedEnabled, expectedWeek, out updated));
                return write is LocalProfileWriteOutcome.Changed or LocalProfileWriteOutcome.Unchanged;
            }
        }

        /// <summary>
        /// Applies a scheduler pause to the stored file, revalidated against the
        /// <paramref name="expected"/> pause; <paramref name="clearOneTimePins"/>
        /// is passed on to the pause write plan.
        /// </summary>
        internal bool TrySaveSchedulerPause(ulong address, DateTime? expected, DateTime? pause,
            bool clearOneTimePins = false)
        {
            // Address 0 is refused before any file access.
            if (address == 0)
            {
                return false;
            }
            lock (FileLock)
            {
                // Same replacement flow as TrySaveSchedule; the expected pause and the
                // pin-clearing flag go to the pause plan together with the address.
                var outcome = OfflineDeviceFileReplace.ReplaceWithPlan(GetSettingsFilePath(address),
                    (string json, out string updated) => SchedulerSkipRules.PlanPauseWrite(
                        json, address, expected, pause, clearOneTimePins, out updated));
                return outcome is LocalProfileWriteOutcome.Changed or LocalProfileWriteOutcome.Unchanged;
            }
        }

        /// <summary>
        /// Upserts a profiling step on disk and returns the updated profile, or
        /// null when it could not be saved.
        /// </summary>
        public Dictionary<int, ChargingProfileSample> SaveChargingProfileStep(
            ulong deviceAddress,
            ChargingProfileRecorder.Step step)
        {
            // There is no check for address 0 here; the path is built directly from the given
            // address.
            string filePath = GetSettingsFilePath(deviceAddress);
            lock (FileLock)
            {
                // The full raw document must survive: reading it through
                // DeviceSettingsStructure would drop unknown fields, and the
                // settings window's next full save would write that stripped
                // file back. The profile node is patched on the raw JSON and
                // saved unstripped.
                try
                {
                    // A missing file returns null instead of creating one, so a profiling step
                    // never creates a device file.
                    if (!File.Exists(filePath))
                    {
                        return null;
                    }
                    var raw = JObject.Parse(File.ReadAllText(filePath));
                    var profileToken = raw[nameof(DeviceSettingsStructure.ChargingProfile)];
                    // An absent or null profile node is passed to Normalize as null; With then
                    // sets the sample at step.Index on the normalized result.
                    var current = ChargingProfileRecorder.Normalize(
                        profileToken == null || profileToken.Type == JTokenType.Null
                            ? null
                            : profileToken.ToObject<Dictionary<int, ChargingProfileSample>>());
                    var updated = ChargingProfileRecorder.With(current, step.Index, step.Sample);
                    // A step that changes nothing skips the disk write but still returns the
                    // profile, so the caller cannot tell a no-op from a write.
                    if (SameProfile(current, updated))
                    {
                        return updated;
                    }

                    // Only the profile node is replaced; the rest of the raw document is preserved
                    // as read.
                    raw[nameof(DeviceSettingsStructure.ChargingProfile)] = JToken.FromObject(updated);
                    if (!WriteFileAtomically(filePath, raw.ToString(Formatting.Indented)))
                    {
                        return null;
                    }
                    return updated;
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log("Charging profile step not saved, stored file left unchanged: " + ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Clears the profile only if this exact snapshot is still stored.
        /// </summary>
        internal bool TryResetChargingProfile(ulong deviceAddress, JToken expected, out long revision)
        {
            revision = 0;
            // A null snapshot is refused, so a reset always needs the profile token it expects to
            // clear.
            if (deviceAddress == 0 || expected == null)
            {
                return false;
            }
            string filePath = GetSettingsFilePath(deviceAddress);
            lock (FileLock)
            {
                // Patch only the profile nodes of the raw file so unknown
                // fields survive the reset (see SaveChargingProfileStep).
                try
                {
                    if (!File.Exists(filePath))
                    {
                        return false;
                    }
                    var raw = JObject.Parse(File.ReadAllText(filePath));
                    var profileToken = raw[nameof(DeviceSettingsStructure.ChargingProfile)];
                    // An absent profile node compares as an empty object, so the snapshot {}
                    // matches a file that has no profile at all.
                    if (!JToken.DeepEquals(profileToken ?? new JObject(), expected))
                    {
                        return false;
                    }
                    // A completed reset advances the persisted revision.
                    var nextRevision = raw[nameof(DeviceSettingsStructure.ChargingProfileRevision)]?.Value<long>() ?? 0;
                    // Incrementing long.MaxValue would overflow, so the reset is refused rather
                    // than writing an out-of-range revision.
                    if (nextRevision == long.MaxValue)
                    {
                        return false;
                    }
                    raw[nameof(DeviceSettingsStructure.ChargingProfile)] = new JObject();
                    // Bumping the revision makes a later TrySaveSettings from an editor holding
                    // the old revision discard its diagram, e.g. stored 4 becomes 5 and an editor
                    // saving with 4 keeps the cleared profile.
                    raw[nameof(DeviceSettingsStructure.ChargingProfileRevision)] = nextRevision + 1;
                    if (!WriteFileAtomically(filePath, raw.ToString(Formatting.Indented)))
                    {
                        return false;
                    }
                    // The out revision is set only after the write succeeded; every false path
                    // leaves it 0.
                    revision = nextRevision + 1;
                    return true;
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log("Charging profile reset failed: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// With equal counts, finding every key of a in b with an equal sample is enough to prove
        /// both dictionaries hold the same entries.
        /// </summary>
        private static bool SameProfile(IReadOnlyDictionary<int, ChargingProfileSample> a,
            IReadOnlyDictionary<int, ChargingProfileSample> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }
            foreach (var pair in a)
            {
                if (!b.TryGetValue(pair.Key, out ChargingProfileSample other) || !SameSample(pair.Value, other))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Two samples are equal only when all six listed fields match exactly.
        /// </summary>
        private static bool SameSample(ChargingProfileSample a, ChargingProfileSample b) =>
            a.DurationSeconds == b.DurationSeconds
            && a.Watts == b.Watts
            && a.Amps == b.Amps
            && a.WattHours == b.WattHours
            && a.ChargerVolts == b.ChargerVolts
            && a.ThermalLevel == b.ThermalLevel;

        /// <summary>
        /// Errors raised while serializing are logged and reported as false, just like errors
        /// raised while writing.
        /// </summary>
        private bool WriteDeviceFile(DeviceSettingsStructure settings, string filePath)
        {
            try
            {
                return WriteFileAtomically(filePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("An error occurred while saving settings: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes to a uniquely named temporary file in the target directory, flushes it to disk,
        /// then swaps it in with File.Replace, or File.Move when no target exists yet.
        /// </summary>
        private static bool WriteFileAtomically(string filePath, string contents)
        {
            string directory = Path.GetDirectoryName(filePath);
            // E.g. "6699.chg.<32 hex digits>.tmp". Because it sits in the same directory, the
            // later replace or move stays on one volume.
            var temporaryPath = Path.Combine(directory,
                $"{Path.GetFileName(filePath)}.{Guid.NewGuid():N}.tmp");
            try
            {
                Directory.CreateDirectory(directory);
                // CreateNew throws rather than overwrite if a file with this temporary name
                // already exists.
                using (var temporaryFile = new FileStream(temporaryPath,
                           FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // UTF-8 without a byte-order mark, so the file starts directly with JSON.
                    var bytes = new UTF8Encoding(false).GetBytes(contents);
                    temporaryFile.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes through the OS cache to disk before the file is
                    // swapped in.
                    temporaryFile.Flush(true);
                }
                // Complete the replacement while every writer holds FileLock;
                // the file is never observed absent between create and rename.
                if (File.Exists(filePath))
                {
                    // The null backup argument means no copy of the previous contents is kept.
                    File.Replace(temporaryPath, filePath, null);
                }
                else
                {
                    File.Move(temporaryPath, filePath);
                }
                LoggingHelper.Log("Settings saved successfully to " + filePath + ".");
                return true;
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("An error occurred while saving settings: " + ex.Message);
                return false;
            }
            finally
            {
                try
                {
                    // Runs on success too, but then the temporary file has already been renamed
                    // away; it only remains after a failure.
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log("Could not remove temporary settings file: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The general settings always go to "general.chg" in the settings directory.
        /// </summary>
        public void SaveSettings(GeneralSettings settings)
        {
            string filePath = GetSettingsFilePath(generalSettingsFileName);
            SaveSettings(settings, filePath);
        }

        /// <summary>
        /// Writes the target file directly with no temporary file or lock; a null object, or any
        /// exception, is logged and swallowed, and the caller gets no result.
        /// </summary>
        private void SaveSettings<T>(T settings, string filePath)
        {
            try
            {
                if (settings == null)
                {
                    LoggingHelper.Log("Settings object is null, nothing to save.");
                    return;
                }

                var serializer = new JsonSerializer();
                serializer.Formatting = Formatting.Indented;

                string directoryPath = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                using (StreamWriter sw = new StreamWriter(filePath))
                using (JsonTextWriter writer = new JsonTextWriter(sw))
                {
                    serializer.Serialize(writer, settings);
                }

                LoggingHelper.Log("Settings saved successfully to " + filePath + ".");
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("An error occurred while saving settings: " + ex.Message);
            }
        }

        /// <summary>
        /// The pattern has no ^ or $ anchors, so the result is true whenever six colon-separated
        /// hex pairs appear anywhere in the string, e.g. "AA:BB:CC:DD:EE:FF" or the same sequence
        /// inside longer text.
        /// </summary>
        public bool IsMacAddress(string address)
        {
            return address != null && Regex.IsMatch(address, "[0-9A-Fa-f]{2}(:[0-9A-Fa-f]{2}){5}");
        }

        /// <summary>
        /// Uses the persisting load, so a missing file produces a default object with this address
        /// filled in and saved; this path does not return null.
        /// </summary>
        public DeviceSettingsStructure? FindSettingsByDeviceAddress(ulong deviceAddress)
        {
            return LoadSettings(deviceAddress);
        }

        /// <summary>
        /// Checks existence without taking the lock.
        /// </summary>
        public bool SettingsFileExists(ulong deviceAddress) => File.Exists(GetSettingsFilePath(deviceAddress));

        /// <summary>True when at least one device settings file (not general) exists.</summary>
        public bool HasAnyDeviceProfile()
        {
            // The general file's directory is the settings directory itself.
            string directory = Path.GetDirectoryName(GetSettingsFilePath(generalSettingsFileName));
            if (!Directory.Exists(directory))
            {
                return false;
            }
            foreach (var file in Directory.GetFiles(directory, "*" + fileExtension))
            {
                // "general.chg" does not parse as a number, and an address of 0 is skipped, so
                // only numbered device files count.
                if (ulong.TryParse(Path.GetFileNameWithoutExtension(file), out var address) && address != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A lazy iterator: the directory is scanned only when the sequence is enumerated, and each
        /// candidate file is classified under its own acquisition of the lock.
        /// </summary>
        internal IEnumerable<ulong> ReadKnownDeviceAddresses()
        {
            if (!Directory.Exists(settingsDirectory))
            {
                yield break;
            }
            foreach (var file in Directory.EnumerateFiles(settingsDirectory, "*" + fileExtension))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                // Accepts digits only; the round-trip check rejects padded names, e.g. "06699"
                // parses to 6699 but does not match "6699", and the file must also classify as
                // Genuine.
                if (ulong.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var address)
                    && address != 0
                    && name == address.ToString(CultureInfo.InvariantCulture)
                    && ReadStoredDeviceProfile(address).Status == StoredProfileStatus.Genuine)
                {
                    yield return address;
                }
            }
        }

        /// <summary>
        /// Reads and classifies one stored device profile. Only a
        /// <see cref="StoredProfileStatus.Genuine"/> profile carries its settings;
        /// an unreadable or unparsable file is
        /// <see cref="StoredProfileStatus.Corrupt"/>.
        /// </summary>
        public StoredDeviceProfile ReadStoredDeviceProfile(ulong deviceAddress)
        {
            // Missing, unreadable and non-genuine files all return a null Settings, so callers
            // must check Status before using Settings.
            string filePath = GetSettingsFilePath(deviceAddress);
            lock (FileLock)
            {
                if (!File.Exists(filePath))
                {
                    return new StoredDeviceProfile(StoredProfileStatus.Missing, null);
                }
                string json;
                try
                {
                    json = File.ReadAllText(filePath);
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log("Stored device profile unreadable: " + ex.Message);
                    return new StoredDeviceProfile(StoredProfileStatus.Corrupt, null);
                }
                // Classify with the shared policy before parsing.
                var status = OfflineLocalProfilePolicy.Classify(json, deviceAddress);
                // Any status other than Genuine is returned as is, and the file is not
                // deserialized.
                if (status != StoredProfileStatus.Genuine)
                {
                    return new StoredDeviceProfile(status, null);
                }
                try
                {
                    // Only a JsonException during deserialization turns a Genuine classification
                    // into Corrupt.
                    return new StoredDeviceProfile(StoredProfileStatus.Genuine,
                        JsonConvert.DeserializeObject<DeviceSettingsStructure>(json));
                }
                catch (JsonException ex)
                {
                    LoggingHelper.Log("Stored device profile not parsed: " + ex.Message);
                    return new StoredDeviceProfile(StoredProfileStatus.Corrupt, null);
                }
            }
        }

        /// <summary>
        /// Pairs the classification with the settings, which are non-null only for Genuine.
        /// </summary>
        public readonly record struct StoredDeviceProfile(
            StoredProfileStatus Status,
            DeviceSettingsStructure Settings);

        /// <summary>Saves the half-power preference into the stored device file.</summary>
        public LocalProfileWriteOutcome SaveHalfPowerPreference(ulong address, bool enabled)
        {
            // The plan's outcome is returned unchanged, including failures; nothing is logged
            // here.
            lock (FileLock)
            {
                return OfflineDeviceFileReplace.ReplaceWithPlan(GetSettingsFilePath(address),
                    (string json, out string updated) => OfflineLocalProfilePolicy.PlanHalfPowerWrite(
                        json, address, enabled, out updated));
            }
        }

        public LocalProfileWriteOutcome SaveOfflineLocalFields(
            ulong deviceAddress,
            bool? disableDeviceCheck,
            int? allowedChargeDrop,
            bool? bufferedDischarge = null)
        {
            string filePath = GetSettingsFilePath(deviceAddress);
            lock (FileLock)
            {
                // Only Corrupt and WriteFailed are logged; every other outcome goes back to the
                // caller without a log entry.
                var outcome = OfflineDeviceFileReplace.ReplaceExisting(filePath, deviceAddress,
                    disableDeviceCheck, allowedChargeDrop, null, bufferedDischarge);
                if (outcome == LocalProfileWriteOutcome.Corrupt
                    || outcome == LocalProfileWriteOutcome.WriteFailed)
                {
                    LoggingHelper.Log($"Offline settings not saved ({outcome}); the device file was left as it was.");
                }
                return outcome;
            }
        }

        /// <summary>
        /// Saves an offline charge limit unless the policy refuses it for the
        /// captured and current targets. <paramref name="beforeRevalidate"/> is
        /// handed to the file replacement that rechecks the stored file.
        /// </summary>
        public LocalProfileWriteOutcome SaveOfflineChargeLimit(LocalProfileTarget captured,
            LocalProfileTarget current, int chargeLimit, DateTime now, Action beforeRevalidate = null)
        {
            // The policy runs before the lock, so a refused limit returns its refusal outcome
            // without touching the disk.
            var refusal = OfflineChargeLimitPolicy.Refusal(captured, current,
                LocalProfileSource.StoredKnown, chargeLimit);
            if (refusal != null)
            {
                return refusal.Value;
            }
            string filePath = GetSettingsFilePath(captured.Address);
            lock (FileLock)
            {
                var outcome = OfflineDeviceFileReplace.ReplaceWithPlan(filePath,
                    (string json, out string updated) => OfflineChargeLimitPolicy.PlanChargeLimitWrite(
                        json, captured.Address, chargeLimit, now, out updated), beforeRevalidate);
                if (outcome == LocalProfileWriteOutcome.Corrupt
                    || outcome == LocalProfileWriteOutcome.WriteFailed)
                {
                    LoggingHelper.Log($"Offline charge limit not saved ({outcome}); the device file was left as it was.");
                }
                return outcome;
            }
        }

        /// <summary>
        /// Static, so it locks the shared gate without needing an instance or a directory.
        /// </summary>
        public static bool DeleteDeviceFile(string filePath)
        {
            lock (FileLock)
            {
                return OfflineDeviceFileReplace.DeleteExisting(filePath);
            }
        }

        /// <summary>
        /// Loads the stored profile of a device that is being attached.
        /// </summary>
        public bool TryLoadProfileForAttach(ulong deviceAddress, NewDeviceProfileSeed seed,
            out DeviceSettingsStructure? profile) =>
            FirstDeviceProfileAdoption.TryLoadForAttach(settingsDirectory, deviceAddress,
                BluetoothEngine.MacToHex(deviceAddress), seed, out profile);


        /// <summary>
        /// Commits a bound profile for the confirmed link address.
        /// </summary>
        public NewProfileCommitResult CommitBoundProfileAfterHandoff(
            DeviceSettingsStructure boundProfile, ulong confirmedLinkAddress) =>
            FirstDeviceProfileAdoption.CommitBoundProfileAfterHandoff(
                settingsDirectory, boundProfile, confirmedLinkAddress);

        /// <summary>
        /// Updates the capabilities held in an already-stored profile file.
        /// </summary>
        public bool UpdateStoredCapabilities(ulong deviceAddress, long capabilities, string serviceUuid) =>
            FirstDeviceProfileAdoption.UpdateStoredCapabilities(
                settingsDirectory, deviceAddress, capabilities, serviceUuid);

        /// <summary>
        /// The existence check and the save run under one lock, and the nested lock in
        /// TrySaveSettings re-enters it.
        /// </summary>
        public bool SaveSettingsIfStored(DeviceSettingsStructure settings)
        {
            if (settings == null)
            {
                return false;
            }
            lock (FileLock)
            {
                if (!SettingsFileExists(settings.DeviceAddress))
                {
                    return false;
                }
                // SaveSettings discards TrySaveSettings' bool, so a true return means the file
                // existed and a save was attempted.
                SaveSettings(settings);
                return true;
            }
        }

        /// <summary>
        /// Uses the persisting load for each file, so a numbered file whose content lacks an
        /// address is rewritten with it. Unlike HasAnyDeviceProfile, a file named 0 is not skipped
        /// here.
        /// </summary>
        public List<DeviceSettingsStructure> LoadAllDeviceSettings()
        {
            var loadedSettings = new List<DeviceSettingsStructure>();
            string directory = Path.GetDirectoryName(GetSettingsFilePath(generalSettingsFileName));
            if (!Directory.Exists(directory))
            {
                return loadedSettings;
            }

            foreach (var file in Directory.GetFiles(directory, "*" + fileExtension))
            {
                if (ulong.TryParse(Path.GetFileNameWithoutExtension(file), out var address))
                {
                    loadedSettings.Add(LoadSettings(address));
                }
            }

            return loadedSettings;
        }

        /// <summary>
        /// The existence check runs outside the lock; DeleteDeviceFile then locks around the delete
        /// itself.
        /// </summary>
        public void RemoveSettings(ulong deviceAddress)
        {
            string filePath = GetSettingsFilePath(deviceAddress);
            if (File.Exists(filePath))
            {
                DeleteDeviceFile(filePath);
            }
        }

        /// <summary>
        /// LoadSettings&lt;T&gt; never returns null, so the null checks only guard the nested Data
        /// list.
        /// </summary>
        public GeneralSettings LoadSettings()
        {
            GeneralSettings settings = LoadSettings<GeneralSettings>(GetSettingsFilePath(generalSettingsFileName));
            // Deserialize inner objects
            if (settings.DeviceProfileStruct != null && settings.DeviceProfileStruct.Data != null)
            {
                for (int i = 0; i < settings.DeviceProfileStruct.Data.Count; i++)
                {
                    // Round-trips each entry through JSON so that whatever the deserializer put
                    // there becomes a ChargeStructure.
                    var deviceProfile = JsonConvert.DeserializeObject<GeneralSettings.ChargeStructure>(JsonConvert.SerializeObject(settings.DeviceProfileStruct.Data[i]));
                    settings.DeviceProfileStruct.Data[i] = deviceProfile;
                }
            }
            return settings;
        }

        public DeviceSettingsStructure LoadSettings(ulong deviceAddress)
            => LoadSettings(deviceAddress, persistIfNew: true);

        /// <summary>
        /// Loads actual device settings without creating or completing a
        /// profile file.
        /// </summary>
        public DeviceSettingsStructure LoadSettingsReadOnly(ulong deviceAddress)
            => LoadSettings(deviceAddress, persistIfNew: false);

        /// <summary>
        /// Only the file read happens under this method's lock; the save below takes the lock again
        /// on its own.
        /// </summary>
        private DeviceSettingsStructure LoadSettings(ulong deviceAddress, bool persistIfNew)
        {
            string filePath = GetSettingsFilePath(deviceAddress);
            DeviceSettingsStructure settings;
            lock (FileLock)
            {
                settings = LoadSettings<DeviceSettingsStructure>(filePath);
            }
            // The stored diagram is always normalized before it is returned, whether or not it was
            // changed.
            settings.ChargingProfile = ChargingProfileRecorder.Normalize(settings.ChargingProfile);
            // Deserialize inner objects
            if (settings.WeekScheduleArray != null)
            {
                for (int i = 0; i < settings.WeekScheduleArray.Length; i++)
                {
                    if (settings.WeekScheduleArray[i] != null)
                    {
                        for (int j = 0; j < settings.WeekScheduleArray[i].Count; j++)
                        {
                            // Each entry is round-tripped through JSON into a
                            // ScheduleTimeStructure, replacing whatever the deserializer produced.
                            var scheduleTime = JsonConvert.DeserializeObject<ScheduleTimeStructure>(JsonConvert.SerializeObject(settings.WeekScheduleArray[i][j]));
                            settings.WeekScheduleArray[i][j] = scheduleTime;
                        }
                    }
                }
            }
            // Older and default-created settings omit the device link value.
            // Complete it only for write paths; diagnostics must not recreate
            // a file whose configuration is entirely missing.
            if (settings.DeviceAddress == 0)
            {
                // A missing file yields a default object with address 0, so it lands here: the
                // persisting load then creates the file, while the read-only load leaves the disk
                // untouched.
                settings.DeviceAddress = deviceAddress;
                settings.DeviceAddressHex = BluetoothEngine.MacToHex(deviceAddress);
                if (persistIfNew)
                {
                    SaveSettings(settings);
                }
            }
            return settings;
        }

        /// <summary>
        /// A missing file, empty text, a null result or a JsonSerializationException all yield new
        /// T(). Other exceptions, such as IO errors or a JsonReaderException from malformed text,
        /// propagate to the caller.
        /// </summary>
        private T LoadSettings<T>(string filePath) where T : class, new()
        {
            if (!File.Exists(filePath))
            {
                return new T();
            }
            try
            {
                string json = File.ReadAllText(filePath);
                if (string.IsNullOrEmpty(json))
                {
                    return new T();
                }
                T settings = JsonConvert.DeserializeObject<T>(json);
                if (settings == null)
                {
                    return new T();
                }
                LoggingHelper.Log("Settings loaded successfully from " + filePath + ".");
                return settings;
            }
            catch (JsonSerializationException ex)
            {
                LoggingHelper.Log("Error deserializing JSON: " + ex.Message);
                return new T();
            }
        }

        /// <summary>
        /// Returns null when the file is missing, cannot be parsed, or has no profile node; a JSON
        /// null node also converts to null.
        /// </summary>
        private static Dictionary<int, ChargingProfileSample> ReadStoredChargingProfile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }
            try
            {
                return JObject.Parse(File.ReadAllText(filePath))[nameof(DeviceSettingsStructure.ChargingProfile)]
                    ?.ToObject<Dictionary<int, ChargingProfileSample>>();
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Stored charging profile unreadable, keeping in-memory profile: " + ex.Message);
                return null;
            }
        }

        private string GetSettingsFilePath(ulong deviceAddress)
        {
            // The address is written in plain decimal, e.g. 6699 maps to
            // "<settingsDirectory>/6699.chg".
            return GetSettingsFilePath(deviceAddress.ToString());
        }

        private string GetSettingsFilePath(string fileName)
        {
            // The name is used as given, so "general" and decimal addresses share one directory
            // and one extension.
            string fileNameWithExtension = fileName + fileExtension;
            return Path.Combine(settingsDirectory, fileNameWithExtension);
        }
    }
}
