using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Numerics;

namespace ZenbeTro.Settings
{
    /// <summary>
    /// Write-targeting and safe-upsert rules for the user's local profile settings:
    /// "Disable failure detection" and the allowed charge drop.
    ///
    /// The app must identify the target profile together with its file generation before
    /// starting a write, and must re-verify both after an async device query returns before
    /// writing.
    /// </summary>
    public static class OfflineLocalProfilePolicy
    {
        /// <summary>The existing <see cref="DeviceSettingsStructure.DisableDeviceCheck"/> settings key.</summary>
        public const string DisableDeviceCheckKey = "DisableDeviceCheck";

        /// <summary>The existing <see cref="DeviceSettingsStructure.AllowedChargeDrop"/> settings key.</summary>
        public const string AllowedChargeDropKey = "AllowedChargeDrop";

        /// <summary>Allowed charge-drop value used when no device has been seen.</summary>
        public const int NoDeviceAllowedChargeDrop = 5;

        /// <summary>Selects the single write target while no device is connected.</summary>
        public static LocalProfileTarget ResolveOffline(
            ulong lastManagedAddress,
            StoredProfileStatus storedStatus,
            bool deviceProfilesExist)
        {
            // With no last-managed address, any existing device profile is memory to preserve, so
            // only an empty folder allows fresh defaults.
            if (lastManagedAddress == 0)
            {
                return deviceProfilesExist
                    ? new LocalProfileTarget(LocalProfileSource.Unavailable, 0, 0)
                    : new LocalProfileTarget(LocalProfileSource.FreshDefaults, 0, 0);
            }

            // A remembered address is editable offline only when its stored profile is Genuine;
            // Corrupt or Mismatched files are never rewritten here.
            return storedStatus == StoredProfileStatus.Genuine
                ? new LocalProfileTarget(LocalProfileSource.StoredKnown, lastManagedAddress, 0)
                : new LocalProfileTarget(LocalProfileSource.Unavailable, lastManagedAddress, 0);
        }

        /// <summary>True unless the resolved offline target cannot accept a local settings change.</summary>
        public static bool IsEditable(LocalProfileSource source)
        {
            return source != LocalProfileSource.Unavailable;
        }

        /// <summary>
        /// Whether complete Dark Mode may be written now. Only a live device source allows it.
        /// </summary>
        public static bool CompleteDarkModeEditable(LocalProfileSource source)
        {
            return source == LocalProfileSource.Live;
        }

        /// <summary>
        /// True only when neither this install nor the profile folder has any prior memory to
        /// preserve.
        /// </summary>
        public static bool ShouldSeedFreshDefaults(
            ulong lastManagedAddress,
            bool deviceProfilesExist)
        {
            return lastManagedAddress == 0 && !deviceProfilesExist;
        }

        /// <summary>Seeds a fresh profile from the saved settings.</summary>
        public static NewDeviceProfileSeed FreshDefaultSeed(
            bool? savedDisableDeviceCheck, int? savedAllowedChargeDrop, int? savedChargeLimit = null)
        {
            return FirstDeviceProfileAdoption.Prepare(
                freshInstall: true,
                savedDisableDeviceCheck,
                savedAllowedChargeDrop,
                savedChargeLimit);
        }

        /// <summary>
        /// Only a confirmed link to the attempted address may refresh the single last-managed
        /// address.
        /// </summary>
        public static bool ShouldRecordManaged(ulong confirmedLinkAddress, ulong attemptedAddress)
        {
            return attemptedAddress != 0 && confirmedLinkAddress == attemptedAddress;
        }

        /// <summary>
        /// The captured target still matches the current one and is editable.
        /// </summary>
        public static bool SameEditTarget(
            LocalProfileTarget captured,
            LocalProfileTarget current)
        {
            // Record equality compares source, address and generation, so a target resolved before
            // an async wait fails if any of them moved.
            return IsEditable(captured.Source) && captured == current;
        }

        /// <summary>
        /// A connected edit applies only while the same engine and device address are still
        /// current and the device is connected.
        /// </summary>
        public static bool ConnectedEditApplies(
            object? capturedEngine,
            ulong capturedAddress,
            bool connectedNow,
            object? currentEngine,
            ulong currentAddress)
        {
            // Engine identity is compared by reference, so a reconnect that builds a new engine
            // for the same address still rejects the old edit.
            return connectedNow &&
                   capturedAddress != 0 &&
                   ReferenceEquals(capturedEngine, currentEngine) &&
                   capturedAddress == currentAddress;
        }

        /// <summary>
        /// An offline local-profile write is current only while still offline, the generation
        /// is unchanged, and the captured target still owns the same last-managed address.
        /// </summary>
        public static bool OfflineEditApplies(
            LocalProfileTarget captured,
            long capturedGeneration,
            bool offlineContextNow,
            ulong lastManagedNow,
            long generationNow)
        {
            // Any generation bump, even one that leaves the address unchanged, invalidates the
            // captured write.
            if (!offlineContextNow || capturedGeneration != generationNow)
            {
                return false;
            }

            // Fresh defaults stay valid only while no address has been recorded; once one is
            // recorded, the captured fresh target no longer applies.
            return captured.Source switch
            {
                LocalProfileSource.StoredKnown =>
                    captured.Address != 0 && lastManagedNow == captured.Address,
                LocalProfileSource.FreshDefaults =>
                    captured.Address == 0 && lastManagedNow == 0,
                _ => false
            };
        }

        /// <summary>
        /// Classifies profile JSON text against the expected device address; unparseable text
        /// is Corrupt.
        /// </summary>
        public static StoredProfileStatus Classify(string json, ulong address)
        {
            JObject? root = TryParse(json);
            return root == null ? StoredProfileStatus.Corrupt : ClassifyRoot(root, address);
        }

        /// <summary>
        /// Edits only the selected profile's local settings. Existing values and unknown
        /// properties are preserved. Typed drift is Corrupt before any change is planned.
        /// </summary>
        public static LocalProfileWriteOutcome PlanLocalWrite(
            string json,
            ulong address,
            bool? disableDeviceCheck,
            int? allowedChargeDrop,
            out string? updatedJson,
            bool? bufferedDischarge = null)
        {
            updatedJson = null;
            JObject? root = TryParse(json);
            if (root == null)
            {
                return LocalProfileWriteOutcome.Corrupt;
            }

            // Mismatched is reported apart from Corrupt so a file that belongs to another device
            // is not treated as resettable.
            StoredProfileStatus status = ClassifyRoot(root, address);
            if (status == StoredProfileStatus.Mismatched)
            {
                return LocalProfileWriteOutcome.Mismatched;
            }

            // Type checks run before any edit, so a drifted field fails closed instead of being
            // overwritten with the new value.
            if (status != StoredProfileStatus.Genuine || !HasValidTypedFields(root))
            {
                return LocalProfileWriteOutcome.Corrupt;
            }

            if (!ApplyLocalFields(root, disableDeviceCheck, allowedChargeDrop, bufferedDischarge))
            {
                return LocalProfileWriteOutcome.Unchanged;
            }

            // Unknown properties remain in the tree and are written back unchanged.
            updatedJson = root.ToString(Formatting.Indented);
            return LocalProfileWriteOutcome.Changed;
        }

        /// <summary>
        /// Edits only Half Power's local field group, leaving all other properties untouched.
        /// </summary>
        public static LocalProfileWriteOutcome PlanHalfPowerWrite(
            string json,
            ulong address,
            bool enabled,
            out string? updatedJson)
        {
            updatedJson = null;
            JObject? root = TryParse(json);
            if (root == null)
            {
                return LocalProfileWriteOutcome.Corrupt;
            }

            StoredProfileStatus status = ClassifyRoot(root, address);
            if (status == StoredProfileStatus.Mismatched)
            {
                return LocalProfileWriteOutcome.Mismatched;
            }

            if (status != StoredProfileStatus.Genuine || !HasValidTypedFields(root))
            {
                return LocalProfileWriteOutcome.Corrupt;
            }

            // The typed-field check above has already confirmed this conversion succeeds.
            var current = root.ToObject<DeviceSettingsStructure>()!;
            // An ineligible profile is reported as NotEditable and is left unchanged.
            if (!Engines.Passthrough.PerDeviceHalfPower.IsEligible(current))
            {
                return LocalProfileWriteOutcome.NotEditable;
            }
            Engines.Passthrough.HalfPowerChange change =
                Engines.Passthrough.PerDeviceHalfPower.Apply(current, enabled, true, false, false);
            if (!change.Changed)
            {
                return LocalProfileWriteOutcome.Unchanged;
            }

            // Only the three known keys are replaced; other properties stay as they are.
            root["HalfPowerModeOnly"] = change.Enabled;
            // The three Half Power keys are always written together so the mode and its restore
            // value stay consistent.
            root["PowerDeliveryMode"] = change.PowerDeliveryMode;
            root["PowerModeBeforeHalfPower"] = new JValue(change.RestoreMode); // null = no saved value
            updatedJson = root.ToString(Formatting.Indented);
            return LocalProfileWriteOutcome.Changed;
        }

        /// <summary>
        /// Applies only selected items, replacing an existing value or appending a missing one.
        /// Unknown properties are never touched. Returns whether anything changed.
        /// </summary>
        public static bool ApplyLocalFields(
            JObject root,
            bool? disableDeviceCheck,
            int? allowedChargeDrop,
            bool? bufferedDischarge = null)
        {
            var changed = false;

            if (disableDeviceCheck is { } disable)
            {
                JToken? existing = root[DisableDeviceCheckKey];
                // A missing key or a wrong-kind value counts as a change and is replaced, so
                // repeating a call with the same value reports Unchanged.
                if (existing == null || existing.Type != JTokenType.Boolean ||
                    existing.Value<bool>() != disable)
                {
                    root[DisableDeviceCheckKey] = new JValue(disable);
                    changed = true;
                }
            }

            if (allowedChargeDrop is { } allowedDrop)
            {
                JToken? existing = root[AllowedChargeDropKey];
                // A non-integer or differing value is rewritten; a matching int is left alone.
                if (existing == null || existing.Type != JTokenType.Integer ||
                    existing.Value<int>() != allowedDrop)
                {
                    root[AllowedChargeDropKey] = new JValue(allowedDrop);
                    changed = true;
                }
            }

            // Buffered discharge while paused follows the same replace-or-append rule.
            if (bufferedDischarge is { } bufferedDischargeVal)
            {
                JToken? existing = root["BufferedDischargeWhilePaused"];
                if (existing == null || existing.Type != JTokenType.Boolean ||
                    existing.Value<bool>() != bufferedDischargeVal)
                {
                    root["BufferedDischargeWhilePaused"] = new JValue(bufferedDischargeVal);
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// A changed JSON kind for a known field fails closed instead of rewriting the user's
        /// field with defaults.
        /// </summary>
        internal static bool HasValidTypedFields(JObject root)
        {
            JToken? disableDeviceCheck = root[DisableDeviceCheckKey];
            if (disableDeviceCheck != null &&
                disableDeviceCheck.Type != JTokenType.Boolean)
            {
                return false;
            }

            JToken? allowedChargeDrop = root[AllowedChargeDropKey];
            // Integers outside Int32 range, such as 3000000000, are rejected here rather than
            // overflowing during conversion.
            if (allowedChargeDrop != null && !IsInt32(allowedChargeDrop))
            {
                return false;
            }

            // Full typed conversion catches drift in any other known field, not only the two
            // checked above.
            try
            {
                root.ToObject<DeviceSettingsStructure>();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static bool IsInt32(JToken token)
        {
            if (token.Type != JTokenType.Integer || token is not JValue value)
            {
                return false;
            }

            // Json.NET stores integers as long, or as BigInteger when they exceed the long range;
            // any other backing type is rejected.
            return value.Value switch
            {
                long number => number is >= int.MinValue and <= int.MaxValue,
                BigInteger number => number >= int.MinValue && number <= int.MaxValue,
                _ => false
            };
        }

        private static JObject? TryParse(string json)
        {
            // Blank text is treated as corrupt rather than as an empty profile.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                return JObject.Parse(json);
            }
            catch (JsonException)
            {
                // Malformed JSON is the resettable corrupt state, not an app crash.
                return null;
            }
        }

        private static StoredProfileStatus ClassifyRoot(JObject root, ulong address)
        {
            JToken? value = root["DeviceAddress"];
            // A missing or non-integer address cannot prove ownership, so it counts as Mismatched.
            if (value?.Type != JTokenType.Integer)
            {
                return StoredProfileStatus.Mismatched;
            }

            // A value that cannot be read as an address is treated as a mismatch.
            try
            {
                // Negative or oversized integers throw during the ulong conversion and fall to
                // Mismatched.
                return value.Value<ulong>() == address
                    ? StoredProfileStatus.Genuine
                    : StoredProfileStatus.Mismatched;
            }
            catch (Exception)
            {
                return StoredProfileStatus.Mismatched;
            }
        }
    }
}
