using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using ZenbeTro.Helpers;
using ZenbeTro.Services.Fleet;
using System.Linq;
using System.Reflection;

namespace ZenbeTro.Settings
{
    /// <summary>
    /// All access to the cached settings goes through _lockObject; Load and Save both touch the
    /// file and the cache, so callers holding the lock may call them again, since C# locks are
    /// re-entrant.
    /// </summary>
    public class JsonSettingsManager
    {
        private readonly string _settingsFilePath;
        private readonly bool _migrateLegacySettings;
        private readonly object _lockObject = new object();
        private ApplicationSettings _settings;

        public ApplicationSettings Settings
        {
            get
            {
                lock (_lockObject)
                {
                    if (_settings == null)
                    {
                        _settings = Load();
                    }
                    return _settings;
                }
            }
        }

        /// <summary>
        /// Legacy migration runs only when the test directory override is absent, so test runs
        /// never import the old settings system.
        /// </summary>
        public JsonSettingsManager() : this(DefaultAppSettingsDirectory(), SettingsDirectoryOverrides.Read("ZenbeTro.Test.AppSettingsDirectory") == null)
        {
        }

        /// <summary>
        /// An explicit directory never migrates legacy settings.
        /// </summary>
        public JsonSettingsManager(string settingsDirectory) : this(settingsDirectory, false)
        {
        }

        private JsonSettingsManager(string settingsDirectory, bool migrateLegacySettings)
        {
            // Ensure the settings directory exists
            if (!Directory.Exists(settingsDirectory))
            {
                Directory.CreateDirectory(settingsDirectory);
            }

            _migrateLegacySettings = migrateLegacySettings;
            _settingsFilePath = Path.Combine(settingsDirectory, "appsettings.json");

            // Load existing settings or create new ones
            _settings = Load();
        }

        private static string DefaultAppSettingsDirectory()
        {
            return SettingsDirectoryOverrides.Read("ZenbeTro.Test.AppSettingsDirectory")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenbeTro");
        }

        public ApplicationSettings Load()
        {
            try
            {
                // A missing file means a first run: defaults, an optional legacy import, then an
                // immediate write so the next start reads a file.
                if (!File.Exists(_settingsFilePath))
                {
                    LoggingHelper.Log($"Settings file not found at {_settingsFilePath}. Creating new settings.");

                    // No settings file exists, return defaults and potentially migrate
                    var newSettings = new ApplicationSettings();

                    // Check if we need to migrate from old settings
                    MigrateFromOldSettings(newSettings);

                    // Save the initialized settings
                    Save(newSettings);
                    return newSettings;
                }

                var json = File.ReadAllText(_settingsFilePath);
                var jsonSettings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    MissingMemberHandling = MissingMemberHandling.Ignore
                };

                var settings = JsonConvert.DeserializeObject<ApplicationSettings>(json, jsonSettings);

                // A file holding only "null" deserializes to null; defaults are returned without
                // writing, so the file stays as it was.
                if (settings == null)
                {
                    LoggingHelper.Log("Failed to deserialize settings. Using defaults.");
                    return new ApplicationSettings();
                }

                // Check version and migrate if needed
                if (settings.SettingsVersion < 1)
                {
                    MigrateSettings(settings);
                }

                LoggingHelper.Log($"Settings loaded successfully from {_settingsFilePath}");
                return settings;
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Error loading settings: {ex.Message}. Using defaults.");

                // Create backup of corrupted file for debugging
                if (File.Exists(_settingsFilePath))
                {
                    var backupPath = _settingsFilePath + $".backup_{DateTime.Now:yyyyMMddHHmmss}";
                    File.Copy(_settingsFilePath, backupPath, true);
                    LoggingHelper.Log($"Corrupted settings backed up to {backupPath}");
                }

                return new ApplicationSettings();
            }
        }

        public void Save(ApplicationSettings settings = null)
        {
            TrySave(settings);
        }

        private bool TrySave(ApplicationSettings settings)
        {
            try
            {
                lock (_lockObject)
                {
                    // A null argument saves the cached settings; with nothing cached the call
                    // fails without writing.
                    settings = settings ?? _settings;
                    if (settings == null)
                    {
                        return false;
                    }

                    var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                    WriteFileAtomically(_settingsFilePath, json);
                    // The cache is replaced only after the file write succeeds, so a failed write
                    // leaves the previous settings in memory.
                    _settings = settings;
                    LoggingHelper.Log($"Settings saved successfully to {_settingsFilePath}");
                    return true;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Error saving settings: {ex.Message}");
                return false;
            }
        }

        private void WriteFileAtomically(string path, string contents)
        {
            // A unique temporary name per write, so concurrent writers never share a temp file;
            // CreateNew fails rather than overwrite one.
            var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // UTF-8 without a byte order mark. Flush(true) forces the bytes to disk before
                    // the swap, so a crash leaves the old or the new file, never a partial one.
                    var bytes = new System.Text.UTF8Encoding(false).GetBytes(contents);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }

                // File.Replace needs an existing destination, so the first write moves the temp
                // file into place instead.
                if (File.Exists(path))
                {
                    File.Replace(tempPath, path, null);
                }
                else
                {
                    File.Move(tempPath, path);
                }
            }
            finally
            {
                try
                {
                    // After a successful replace or move the temp file is gone; it still exists
                    // only when the write failed.
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch (Exception)
                {
                    // Leave leftover temp files for best-effort recovery.
                }
            }
        }

        /// <summary>
        /// Copies same-named public properties from source into the settings and saves; a null
        /// source changes nothing.
        /// </summary>
        public void UpdateSettings(object source)
        {
            if (source == null) return;

            lock (_lockObject)
            {
                if (_settings == null)
                {
                    _settings = Load();
                }

                MapProperties(source, _settings);
                Save(_settings);
            }
        }

        public void SyncSettingsTo(object target)
        {
            if (target == null) return;

            lock (_lockObject)
            {
                if (_settings == null)
                {
                    _settings = Load();
                }

                MapProperties(_settings, target);
            }
        }

        /// <summary>
        /// Names match case-insensitively, and only writable target properties count. A property
        /// that fails to map is logged and skipped, so the rest still copy.
        /// </summary>
        private void MapProperties(object source, object target)
        {
            if (source == null || target == null) return;

            var sourceType = source.GetType();
            var targetType = target.GetType();

            // Get all properties of the source
            var sourceProps = sourceType.GetProperties(BindingFlags.Public | BindingFlags.Instance);

            // Get all properties of the target
            var targetProps = targetType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite)
                .ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);

            foreach (var sourceProp in sourceProps)
            {
                if (sourceProp.CanRead && targetProps.TryGetValue(sourceProp.Name, out var targetProp))
                {
                    try
                    {
                        var value = sourceProp.GetValue(source);
                        // Assignable types are copied as they are, including null; other types are
                        // converted, and a null or unconvertible value leaves the target
                        // unchanged.
                        if (targetProp.PropertyType.IsAssignableFrom(sourceProp.PropertyType))
                        {
                            targetProp.SetValue(target, value);
                        }
                        else if (value != null && TryConvertValue(value, targetProp.PropertyType, out var converted))
                        {
                            targetProp.SetValue(target, converted);
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper.Log($"Failed to map property {sourceProp.Name}: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Convert a value into a property's storage type: enums are parsed from their text, and bool and int (0/1)
        /// convert into each other, so a typed mismatch does not abort the write.
        /// </summary>
        internal static bool TryConvertValue(object value, Type targetType, out object converted)
        {
            converted = null;
            var nullable = Nullable.GetUnderlyingType(targetType);
            if (value == null)
            {
                // Null is storable only in a nullable or reference type; converted stays null.
                return nullable != null || !targetType.IsValueType;
            }

            var target = nullable != null ? nullable : targetType;
            try
            {
                if (target.IsEnum)
                {
                    // Enum.Parse accepts the name or the numeric text, so both "Daemon" and 2
                    // become an enum value; other text throws and fails here.
                    converted = Enum.Parse(target, value.ToString());
                    return true;
                }

                // These checks come before Convert.ChangeType to fix the mapping: 2 becomes true,
                // and true becomes 1.
                if (target == typeof(bool) && value is int bits) { converted = bits != 0; return true; }
                if (target == typeof(int) && value is bool flag) { converted = flag ? 1 : 0; return true; }

                converted = Convert.ChangeType(value, target);
                return true;
            }
            catch (Exception)
            {
                converted = null;
                return false;
            }
        }

        private void MigrateFromOldSettings(ApplicationSettings settings)
        {
            // Only the default constructor enables this, and only for a settings file that does
            // not exist yet.
            if (!_migrateLegacySettings) return;

            try
            {
                // Try to read from the old .NET settings system
                var oldSettings = ZenbeTro.Settings.Settings.Default;
                if (oldSettings != null)
                {
                    // Copy values from old settings
                    settings.BluetoothAddress = oldSettings.BluetoothAddress;
                    settings.StartWithWindows = oldSettings.StartWithWindows;
                    settings.HideOnStart = oldSettings.HideOnStart;
                    settings.ChargingLimit = oldSettings.ChargingLimit;
                    settings.PreventSleepOnLidClosed = oldSettings.PreventSleepOnLidClosed;
                    // A null legacy pin is stored as an empty string.
                    settings.Pin = oldSettings.Pin ?? "";
                    settings.StealthMode = oldSettings.StealthMode;
                    settings.BufferedDischargeWhilePaused = oldSettings.BufferedDischargeWhilePaused;

                    // A null legacy list leaves the default KnownDevices in place.
                    if (oldSettings.KnownDevices != null)
                    {
                        settings.KnownDevices = new List<string>();
                        foreach (string device in oldSettings.KnownDevices)
                        {
                            settings.KnownDevices.Add(device);
                        }
                    }

                    LoggingHelper.Log("Successfully migrated settings from old system");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Failed to migrate old settings: {ex.Message}");
                // Continue with default settings
            }
        }

        private void MigrateSettings(ApplicationSettings settings)
        {
            settings.SettingsVersion = 1; // Ensure it's set to current version
        }

        // Convenience method to get specific settings by path
        public T GetSetting<T>(string path)
        {
            try
            {
                lock (_lockObject)
                {
                    if (_settings == null)
                    {
                        _settings = Load();
                    }

                    // The path is a dot-separated chain of property names matched
                    // case-insensitively, such as "DeviceProfileStruct.Name". A missing segment, a
                    // null step or a cast failure all return default(T).
                    var parts = path.Split('.');
                    object current = _settings;

                    foreach (var part in parts)
                    {
                        if (current == null)
                            return default(T);

                        var property = current.GetType().GetProperty(part,
                            BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

                        if (property == null)
                            return default(T);

                        current = property.GetValue(current);
                    }

                    // An unboxing cast: a long stored value read as int throws and returns
                    // default, with no conversion.
                    return (T)current;
                }
            }
            catch
            {
                return default(T);
            }
        }

        // Convenience method to set specific settings by path
        public void SetSetting(string path, object value)
        {
            TrySetSetting(path, value);
        }

        public bool TrySetSetting(string path, object value)
        {
            // A single change uses the same resolve, apply, save and roll-back path as a group.
            return TrySetSettings(new[] { (path, value) });
        }

        /// <summary>
        /// The record of which devices this computer has connected to, with the timestamp of the last
        /// connection. Without a recorded history the legacy addresses are used, without a timestamp.
        /// </summary>
        internal Dictionary<ulong, DateTimeOffset?> ReadKnownDeviceHistory(Func<IEnumerable<ulong>> readLegacy)
        {
            lock (_lockObject)
            {
                var history = Settings.KnownDeviceHistory;
                // A copy is returned, so callers can edit it without touching the cached settings
                // until they write it back.
                return history != null
                    ? new Dictionary<ulong, DateTimeOffset?>(history)
                    : readLegacy().ToDictionary(address => address, _ => (DateTimeOffset?)null);
            }
        }

        /// <summary>
        /// Records a device in the known history and makes it the last managed device, in one settings write.
        /// </summary>
        internal bool TryRecordManagedConnection(ulong address, DateTimeOffset connectedAt)
        {
            // Zero is not a device address here, so nothing is recorded.
            if (address == 0) return false;

            lock (_lockObject)
            {
                // A new device must not inherit the previous device's fleet facts.
                var baseline = ReadFleetDeviceInfo(address);
                return TrySetSettings(new[]
                {
                    ("KnownDeviceHistory", (object)new Dictionary<ulong, DateTimeOffset?>(Settings.KnownDeviceHistory ?? new()) { [address] = connectedAt }),
                    ("LastManagedDeviceAddress", address),
                    ("LastManagedFleetDeviceInfo", baseline)
                });
            }
        }

        /// <summary>
        /// Cached fleet facts for the last connected managed device. Ownership is enforced by the address.
        /// </summary>
        internal Dictionary<string, string> ReadFleetDeviceInfo(ulong? address = null)
        {
            lock (_lockObject)
            {
                var settings = Settings;
                var last = settings.LastManagedDeviceAddress;
                var stored = settings.LastManagedFleetDeviceInfo;
                // Ownership demands all three facts present together (address, history entry for
                // that address, and a stored map); otherwise an empty map is returned.
                return last != 0
                    && (address == null || address == last)
                    && (settings.KnownDeviceHistory?.ContainsKey(last) ?? false)
                    && stored != null
                        ? new Dictionary<string, string>(stored)
                        : new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Records fleet facts for the last connected managed device, but only when the address is both the
        /// persisted last managed address and present in the known history. Only normalized values that
        /// differ from the stored ones cause a write.
        /// </summary>
        internal void RecordFleetDeviceInfo(ulong address, Func<Dictionary<string, string>> read)
        {
            lock (_lockObject)
            {
                // A write is made only for the persisted last managed address that is also in the
                // history, so stale readers cannot write facts for a device no longer in charge.
                if (Settings.LastManagedDeviceAddress != address
                    || Settings.KnownDeviceHistory?.ContainsKey(address) != true)
                {
                    return;
                }

                var stored = ReadFleetDeviceInfo(address);
                var changed = false;
                foreach (var (key, value) in read())
                {
                    // Normalize at the domain boundary, so an equal value never causes a write.
                    var trimmed = FleetDeviceInfo.Normalize(key, value);
                    // Null from Normalize drops the value, and an unchanged value is skipped, so
                    // repeated identical reads cause no write.
                    if (trimmed == null || stored.GetValueOrDefault(key) == trimmed)
                    {
                        continue;
                    }

                    stored[key] = trimmed;
                    changed = true;
                }
                // Keys are only added or updated, never removed, so stored facts the reader no
                // longer returns are kept.
                if (changed)
                {
                    TrySetSetting("LastManagedFleetDeviceInfo", stored);
                }
            }
        }

        /// <summary>
        /// Whether an address may be used as a device preference: any address while no history is recorded,
        /// otherwise only an address in the known history.
        /// </summary>
        internal bool CanUseKnownDevicePreference(ulong address)
        {
            if (address == 0) return false;

            lock (_lockObject)
            {
                // A null history gives null, which is not false, so any nonzero address is
                // accepted until a history exists.
                return Settings.KnownDeviceHistory?.ContainsKey(address) != false;
            }
        }

        /// <summary>
        /// The device to reconnect to at startup: the last managed device when it is known, otherwise the
        /// saved address when it is known, otherwise none. Without a history the saved address is used.
        /// </summary>
        internal ulong ReadStartupReconnectAddress()
        {
            lock (_lockObject)
            {
                var settings = Settings;
                var history = settings.KnownDeviceHistory;
                // Without a history the saved BluetoothAddress is used unchecked, and it may be 0.
                if (history == null) return settings.BluetoothAddress;

                if (history.ContainsKey(settings.LastManagedDeviceAddress))
                    return settings.LastManagedDeviceAddress;

                // Returns 0, meaning no reconnect, when neither address is in the history.
                return history.ContainsKey(settings.BluetoothAddress) ? settings.BluetoothAddress : 0;
            }
        }

        /// <summary>
        /// Removes devices from the saved set. Removing the last-connected device also clears
        /// BluetoothAddress, so the next launch does not try to auto-reconnect to a device the user
        /// just deleted. One combined settings save.
        /// </summary>
        internal bool TryForgetKnownDevices(IEnumerable<ulong> addresses, Func<IEnumerable<ulong>> readLegacy)
        {
            lock (_lockObject)
            {
                // A missing history is rebuilt from the legacy addresses, so forgetting also
                // creates the history.
                var history = ReadKnownDeviceHistory(readLegacy);
                var lastAddress = Settings.BluetoothAddress;
                // Forgetting the last managed device deletes its fleet facts too.
                var fleet = ReadFleetDeviceInfo();
                foreach (var address in addresses)
                {
                    history.Remove(address);
                    if (address == lastAddress) lastAddress = 0;
                    if (address == Settings.LastManagedDeviceAddress) fleet.Clear();
                }

                // One combined write, so the history, the saved address and the facts change
                // together or, on failure, not at all.
                return TrySetSettings(new (string path, object value)[]
                {
                    ("KnownDeviceHistory", history),
                    ("BluetoothAddress", lastAddress),
                    ("LastManagedFleetDeviceInfo", fleet)
                });
            }
        }

        /// <summary>
        /// Applies a group of settings changes together. If the write fails, the in-memory values are
        /// rolled back too, so they never run ahead of what is persisted.
        /// </summary>
        public bool TrySetSettings(IReadOnlyList<(string path, object value)> changes)
        {
            // An empty list still saves the current settings and returns that result.
            if (changes == null) return false;

            try
            {
                lock (_lockObject)
                {
                    if (_settings == null)
                    {
                        _settings = Load();
                    }

                    // Resolve and convert everything before touching a property, so one bad path or
                    // unconvertible value never leaves half of the group applied.
                    var resolved = new List<(object owner, PropertyInfo property, object converted)>();
                    foreach (var (path, value) in changes)
                    {
                        if (!TryResolveWritableProperty(_settings, path, out var owner, out var property))
                        {
                            LoggingHelper.Log($"Failed to set setting {path}: no writable setting at that path");
                            return false;
                        }
                        if (!TryConvertValue(value, property.PropertyType, out var converted))
                        {
                            LoggingHelper.Log($"Failed to set setting {path}: value cannot be stored as {property.PropertyType.Name}");
                            return false;
                        }
                        resolved.Add((owner, property, converted));
                    }

                    // Old values are captured before any write so a failed save can restore them.
                    var previous = new List<object>(resolved.Count);
                    foreach (var (owner, property, _) in resolved)
                    {
                        previous.Add(property.GetValue(owner));
                    }
                    foreach (var (owner, property, converted) in resolved)
                    {
                        property.SetValue(owner, converted);
                    }

                    if (TrySave(_settings))
                    {
                        return true;
                    }

                    // The restore runs in reverse order, so when two changes share a property the
                    // first change's old value wins.
                    for (var i = resolved.Count - 1; i >= 0; i--)
                    {
                        resolved[i].property.SetValue(resolved[i].owner, previous[i]);
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Failed to set settings: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Walks an intermediate path chain (not the final property) and resolves the writable property.
        /// </summary>
        private static bool TryResolveWritableProperty(object root, string path, out object owner, out PropertyInfo property)
        {
            owner = null;
            property = null;
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            var parts = path.Split('.');
            var current = root;
            // Every segment except the last must resolve to a non-null object; a null intermediate
            // fails instead of creating one.
            for (var i = 0; i < parts.Length - 1; i++)
            {
                var intermediate = current.GetType().GetProperty(parts[i],
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (intermediate == null)
                {
                    return false;
                }

                current = intermediate.GetValue(current);
                if (current == null)
                {
                    return false;
                }
            }

            property = current.GetType().GetProperty(parts[parts.Length - 1],
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null || !property.CanWrite)
            {
                return false;
            }

            owner = current;
            return true;
        }
    }
}
