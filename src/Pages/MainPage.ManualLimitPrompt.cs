/*
 * Confirms a switch to manual mode through a modal prompt, and resolves which local device profile
 * the settings screen reads and writes. The prompt method checks an epoch counter and a captured
 * snapshot before and after the dialog. It then asks the control engine to switch, passing a
 * predicate that re-checks the same snapshot, so a stale request does nothing. ReadLocalProfile
 * tries sources in order: the live managed device; nothing while an engine or link is up; fresh
 * defaults when no address was stored; otherwise the stored profile for the last managed address.
 * Any case that fails falls back to an Unavailable view.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ZenbeTro.Dialogs;
using ZenbeTro.Engines;
using ZenbeTro.Engines.ManualSwitch;
using ZenbeTro.Helpers;
using ZenbeTro.Services.Firmware;
using ZenbeTro.Settings;
using ZenbeTro.Settings.Structures;

namespace ZenbeTro.Pages
{
    public partial class MainPage : Page, INotifyPropertyChanged
    {
        private readonly partial record struct DeviceBinding
        {
        }

        /// <summary>
        /// Groups the connection flag, device binding, offline target and link generation into one
        /// value; as a record struct, two captures are equal only when all four fields match.
        /// </summary>
        private readonly record struct AllowedChargeDropCapture(
            bool Connected,
            DeviceBinding Device,
            LocalProfileTarget Offline,
            long LinkGeneration);

        /// <summary>
        /// Declared async void, so the whole body sits in try/catch/finally and no exception leaves
        /// the method. The prompt is current only while epoch equals manualLimitPromptEpoch and the
        /// captured state still holds.
        /// </summary>
        private async void ShowManualLimitPromptAsync(int epoch, ManualLimitPromptCapture captured)
        {
            try
            {
                // Drops out before any UI change if a newer prompt was requested or the captured
                // state has moved on; the finally block still runs.
                if (epoch != manualLimitPromptEpoch || !ManualLimitPromptCurrent(captured))
                {
                    return;
                }

                // Disables the battery controls while the prompt is pending. The finally block
                // calls ApplyMainChargeLimitGate afterwards, but only while the epoch still
                // matches.
                BatteryComponent.IsEnabled = false;
                UpdateChargeLimitButtons();
                var host = Window.GetWindow(this);
                // With no visible host window there is nothing to own the dialog, so the prompt is
                // abandoned and finally clears the pending flag.
                if (host == null || !host.IsVisible) return;

                var prompt = CreateManualLimitPrompt(host);
                // The open window is kept in a field only while ShowDialog blocks. It is cleared
                // right after and again in finally, which covers a throw from ShowDialog.
                manualLimitPromptWindow = prompt;
                var result = prompt.ShowDialog();
                manualLimitPromptWindow = null;
                // Only an explicit true result continues; false and null both cancel. Both checks
                // repeat because settings or the connection may change while the modal dialog is
                // open.
                if (result != true || epoch != manualLimitPromptEpoch ||
                    !ManualLimitPromptCurrent(captured))
                {
                    return;
                }

                var limitCaptured = captured.Limit;
                var binding = captured.Manual;
                // The engine gets a predicate instead of a one-off check, so it can re-test the
                // state itself. Volatile.Read returns the latest epoch if the predicate runs on
                // another thread. The switch goes ahead only when the engine, Bluetooth and
                // settings instances are unchanged, the device address matches the target, the
                // limit still equals the expected one, and no firmware update is running.
                var outcome = await limitCaptured.Engine.RequestManualModeAsync(
                    binding,
                    false,
                    () => Volatile.Read(ref manualLimitPromptEpoch) == epoch
                        && ReferenceEquals(App.ControlEngine, limitCaptured.Engine)
                        && ReferenceEquals(App.BluetoothEngine, limitCaptured.Bluetooth)
                        && ReferenceEquals(vars.settings, limitCaptured.Settings)
                        && limitCaptured.Settings.DeviceAddress == limitCaptured.Target.Address
                        && limitCaptured.Settings.ChargeLimit == captured.ExpectedLimit
                        && !FirmwareUpdateGate.IsUpdating
                        && !FirmwareUpdateWindow.UpdateRunning);
                // After the await the page may have been unloaded or a newer prompt started, so
                // the UI is updated only while both still hold.
                if (epoch != manualLimitPromptEpoch || !IsLoaded)
                {
                    return;
                }

                ShowManualSwitchMessage(outcome);
                RefreshManualSwitchCard();
            }
            catch (Exception ex)
            {
                try
                {
                    // Logging has its own try so that a failure while logging cannot escape the
                    // async void method.
                    LoggingHelper.Log($"Manual Switch limit confirmation failed: {ex.Message}");
                }
                catch
                {
                }
            }
            finally
            {
                // Only the prompt that still owns the current epoch resets the shared fields; a
                // newer prompt keeps its own window and pending state.
                if (epoch == manualLimitPromptEpoch)
                {
                    manualLimitPromptWindow = null;
                    manualLimitPromptPending = false;
                    if (IsLoaded)
                    {
                        ApplyMainChargeLimitGate();
                    }
                }
            }
        }
    }

    internal readonly record struct LocalProfileView(
        LocalProfileTarget Target,
        bool DisableDeviceCheck,
        int AllowedChargeDrop,
        int? ChargeLimit,
        bool CompleteDarkMode,
        DeviceSettingsStructure? ProfileSettings)
    {
        /// <summary>
        /// Yields settings only for a Live source; stored or fresh profiles return null here even
        /// when ProfileSettings holds a stored profile.
        /// </summary>
        public DeviceSettingsStructure? LiveSettings =>
            Target.Source == LocalProfileSource.Live ? ProfileSettings : null;
    }

    internal static class OfflineLocalProfileAccess
    {
        public static ulong ManagedDeviceAddress()
        {
            var bluetooth = App.BluetoothEngine;
            // A missing Bluetooth engine counts as not connected, not disconnecting, with address
            // 0.
            return App.ManagedAttach.ManagedAddress(
                App.ControlEngine,
                bluetooth?.IsConnected ?? false,
                bluetooth?.Disconnecting ?? false,
                bluetooth?.currentDeviceAddress ?? 0);
        }

        public static long LinkGeneration() =>
            App.BluetoothEngine?.ConnectionGeneration ?? 0;

        /// <summary>
        /// A link that is still disconnecting counts as up, which blocks offline reads and writes
        /// until it is fully down.
        /// </summary>
        public static bool RawLinkUp() =>
            App.BluetoothEngine?.IsConnected == true ||
            (App.BluetoothEngine?.Disconnecting ?? false);

        public static LocalProfileView ReadLocalProfile(
            SettingsManager? settingsManager,
            JsonSettingsManager jsonSettingsManager)
        {
            // A nonzero managed address means a live device, and its profile takes priority over
            // anything offline.
            var liveAddress = ManagedDeviceAddress();
            if (liveAddress != 0)
            {
                var live = LoadDeviceSettingsFor(liveAddress, settingsManager);
                // If loading fails, the view keeps the live address but is marked Unavailable.
                if (live is null) return UnavailableView(liveAddress);
                var target = new LocalProfileTarget(
                    LocalProfileSource.Live, liveAddress, LinkGeneration());
                return new LocalProfileView(
                    target,
                    live.DisableDeviceCheck,
                    live.AllowedChargeDrop,
                    live.ChargeLimit,
                    live.CompleteDarkMode,
                    live);
            }

            var settings = jsonSettingsManager?.Settings;
            if (settings is null) return UnavailableView(0);
            var address = settings.LastManagedDeviceAddress;

            // Offline data is refused while a control engine exists or the link is up, even with
            // no managed address.
            if (App.ControlEngine is not null || RawLinkUp()) return UnavailableView(address);
            if (settingsManager is null) return UnavailableView(address);

            if (address == 0)
            {
                var target = OfflineLocalProfilePolicy.ResolveOffline(
                    0,
                    StoredProfileStatus.Missing,
                    settingsManager.HasAnyDeviceProfile());
                // The policy decides whether fresh defaults apply; any other answer means no
                // usable profile.
                if (target.Source != LocalProfileSource.FreshDefaults)
                {
                    return UnavailableView(0);
                }

                var seed = OfflineLocalProfilePolicy.FreshDefaultSeed(
                    settings.OfflineDisableDeviceCheck,
                    settings.OfflineAllowedChargeDrop,
                    settings.OfflineChargeLimit);
                return new LocalProfileView(
                    target,
                    seed.DisableDeviceCheck,
                    seed.AllowedChargeDrop,
                    seed.ChargeLimit,
                    CompleteDarkMode: false,
                    ProfileSettings: null);
            }

            var read = settingsManager.ReadStoredDeviceProfile(address);
            var resolved = OfflineLocalProfilePolicy.ResolveOffline(
                address, read.Status, deviceProfilesExist: true);
            if (resolved.Source != LocalProfileSource.StoredKnown)
            {
                return UnavailableView(address);
            }

            // The null-forgiving operator relies on the policy returning StoredKnown only when the
            // read produced settings.
            var stored = read.Settings!;
            return new LocalProfileView(
                resolved,
                stored.DisableDeviceCheck,
                stored.AllowedChargeDrop,
                stored.ChargeLimit,
                stored.CompleteDarkMode,
                stored);
        }

        internal static DeviceSettingsStructure ReadFreshSchedule(
            JsonSettingsManager? jsonSettingsManager)
        {
            var schedule = new DeviceSettingsStructure();
            // Without a stored offline schedule the structure keeps its constructor defaults.
            jsonSettingsManager?.Settings.OfflineSchedule?.ApplyTo(schedule);
            return schedule;
        }

        public static bool OfflineContextNow(SettingsManager? settingsManager) =>
            ManagedDeviceAddress() == 0 && App.ControlEngine is null
            && !RawLinkUp() && settingsManager is not null;

        public static ulong LastManagedAddress(JsonSettingsManager? jsonSettingsManager) =>
            jsonSettingsManager?.Settings?.LastManagedDeviceAddress ?? 0;

        /// <summary>
        /// Returns true when the write succeeded or changed nothing. Failed outcomes are logged and
        /// return false. Live and Unavailable targets return false without writing.
        /// </summary>
        public static bool WriteOffline(
            LocalProfileTarget target,
            SettingsManager? settingsManager,
            JsonSettingsManager jsonSettingsManager,
            bool? disableDeviceCheck,
            int? allowedChargeDrop)
        {
            if (target.Source == LocalProfileSource.StoredKnown)
            {
                if (settingsManager is null) return false;
                var outcome = settingsManager.SaveOfflineLocalFields(
                    target.Address, disableDeviceCheck, allowedChargeDrop, null);
                if (outcome is LocalProfileWriteOutcome.Changed
                    or LocalProfileWriteOutcome.Unchanged) return true;

                LoggingHelper.Log(
                    $"Offline settings not saved: {outcome}", nameof(OfflineLocalProfileAccess));
                return false;
            }

            if (target.Source == LocalProfileSource.FreshDefaults)
            {
                var result = FreshDefaultsStore.SaveDeviceFields(
                    jsonSettingsManager, disableDeviceCheck, allowedChargeDrop);
                if (result is LocalProfileWriteOutcome.Changed
                    or LocalProfileWriteOutcome.Unchanged) return true;
                LoggingHelper.Log($"Offline settings not saved: {result}", nameof(OfflineLocalProfileAccess));
                return false;
            }

            return false;
        }

        public static int? DropCeilingLimit(int? storedLimit)
        {
            // A running engine's positive target wins over the stored limit: target 80 and stored
            // 90 gives 80; target 0 gives the stored value, which may be null.
            if (App.ControlEngine is not null && VariablesSingleton.Instance.targetChargeLevel > 0)
            {
                return (int)VariablesSingleton.Instance.targetChargeLevel;
            }
            return storedLimit;
        }

        /// <summary>
        /// Caches the profile in the shared singleton and reloads only when the cached address
        /// differs. Replacing vars.settings changes its reference, which makes the prompt's pending
        /// predicate fail.
        /// </summary>
        public static DeviceSettingsStructure LoadDeviceSettingsFor(ulong address, SettingsManager? settingsManager)
        {
            VariablesSingleton vars = VariablesSingleton.Instance;
            if (address == 0 || settingsManager is null) return null;
            if (vars.settings == null || vars.settings.DeviceAddress != address)
            {
                try { vars.settings = settingsManager.LoadSettingsReadOnly(address); }
                catch (Exception ex) { LoggingHelper.Log("Device settings load failed: " + ex.Message, nameof(OfflineLocalProfileAccess)); return null; }
            }
            return vars.settings;
        }

        /// <summary>
        /// Link generation 0 and null settings mark the view as unusable.
        /// </summary>
        private static LocalProfileView UnavailableView(ulong address) =>
            new(
                new LocalProfileTarget(LocalProfileSource.Unavailable, address, 0),
                DisableDeviceCheck: false,
                AllowedChargeDrop: 5,
                ChargeLimit: null,
                CompleteDarkMode: false,
                ProfileSettings: null);
    }
}
