/*
 * Decides from a service UUID whether a connection counts as a laptop, and tests a capability
 * bitmask for passthrough support. It also declares two immutable value records for a passthrough
 * card's state and binding. On load it moves a legacy global Half Power flag into per-device
 * settings: it gathers every device's settings, lets PerDeviceHalfPower plan the move, applies
 * only the planned addresses, then writes the app settings once. Any failure is logged and not
 * rethrown.
 */
using System;
using ZenbeTro.Helpers;
using ZenbeTro.Settings;

namespace ZenbeTro.Engines.Passthrough
{
    /// <summary>
    /// A connection is a laptop only when the firmware's dedicated identity service is
    /// discovered (ffd6, or ffaa as equal evidence).
    /// </summary>
    internal static class LaptopGate
    {
        /// <summary>
        /// Compared by value, so any text form that Guid.TryParse accepts, in either letter case,
        /// matches either constant.
        /// </summary>
        internal static readonly Guid LaptopServiceFfd6 = new Guid("0000ffd6-0000-1000-8000-00805f9b34fb");
        internal static readonly Guid LaptopServiceFfaa = new Guid("0000ffaa-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// Bit 0 of the capability mask.
        /// </summary>
        internal const long CapaAndroidAuto = 1L << 0; // android_auto_supportable

        /// <summary>
        /// A null UUID gives false.
        /// </summary>
        internal static bool IsLaptopService(Guid? serviceUuid) =>
            serviceUuid != null && (serviceUuid.Value == LaptopServiceFfd6 || serviceUuid.Value == LaptopServiceFfaa);

        /// <summary>
        /// Null, empty or unparseable text gives false instead of throwing.
        /// </summary>
        internal static bool IsLaptopServiceText(string serviceUuid) =>
            !string.IsNullOrEmpty(serviceUuid) && Guid.TryParse(serviceUuid, out var g) && IsLaptopService(g);

        /// <summary>
        /// Only bit 0 is tested and other bits are ignored: 5 (binary 101) passes, 6 (binary 110)
        /// does not.
        /// </summary>
        internal static bool HasPassthroughCapability(long capabilities) =>
            (capabilities & CapaAndroidAuto) != 0;
    }

    /// <summary>
    /// As a readonly record struct it compares by value over all four members.
    /// </summary>
    internal readonly record struct PassthroughCardSnapshot(
        bool EngineRunning,
        bool Capable,
        PassthroughMode Mode,
        bool Latched);

    /// <summary>
    /// Value equality over all five members, so the equality check also covers the generation
    /// counters.
    /// </summary>
    internal readonly record struct PassthroughCardBinding(
        object? Engine,
        ulong Address,
        long LinkGeneration,
        long PolicyGeneration,
        PassthroughMode RenderedMode);

    /// <summary>
    /// Runs the one-time migration of the legacy global Half Power flag to per-device
    /// settings. The legacy flag is cleared only when the plan says so; nothing here
    /// writes firmware.
    /// </summary>
    internal static class HalfPowerMigrationRunner
    {
        internal static void RunOnLoad(JsonSettingsManager jsonSettings, ZenbeTro.Settings.Structures.SettingsManager settingsManager)
        {
            // With either manager missing, nothing is read or written.
            if (jsonSettings == null || settingsManager == null) return;
            try
            {
                var app = jsonSettings.Settings;
                // Built into a list once, so the planner gets a fixed snapshot of every stored
                // device.
                var candidates = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                    settingsManager.LoadAllDeviceSettings(),
                    d => new HalfPowerCandidate(d.DeviceAddress, d.StringServiceUUID, d.HalfPowerModeOnly)));
                var plan = PerDeviceHalfPower.PlanLegacyMigration(
                    app.HalfPowerModeOnly, app.HalfPowerPerDeviceMigrated, candidates);
                // Without this return, a run with nothing to migrate and nothing to mark would
                // still rewrite the app settings. A plan with MarkDone set but no addresses still
                // continues, so completion is recorded.
                if (!plan.MarkDone && plan.Addresses.Count == 0) return;

                foreach (var address in plan.Addresses)
                {
                    // The settings are reloaded from storage, not taken from the candidate
                    // snapshot, and only the Half Power flag is changed before saving.
                    var d = settingsManager.LoadSettings(address);
                    d.HalfPowerModeOnly = true;
                    settingsManager.SaveSettings(d);
                    LoggingHelper.Log($"Half Power migrated from the global setting to device {address}", "HalfPowerMigrationRunner");
                }
                if (plan.ClearLegacyFlag) app.HalfPowerModeOnly = false;
                // Assigned, not only set, so the stored value always equals the plan's MarkDone.
                app.HalfPowerPerDeviceMigrated = plan.MarkDone;
                // The app settings are saved once, after every device. If a device save throws,
                // this line is skipped, and the legacy state is still there on the next load.
                jsonSettings.Save(app);
            }
            catch (Exception ex)
            {
                // Only the message is logged. Devices saved before the failure stay migrated.
                LoggingHelper.Log($"Half Power migration failed: {ex.Message}", "HalfPowerMigrationRunner");
            }
        }
    }
}
