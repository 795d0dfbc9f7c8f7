using System;
using System.IO;
using System.Windows;
using Newtonsoft.Json;
using ZenbeTro.Helpers;

namespace ZenbeTro.Services.SoundAlarm;

/// <summary>
/// Settings for the sound alarm. Stored locally and independently of Sysanix
/// device settings — it never touches the device.
/// </summary>
public class SoundAlarmSettings
{
    public const int MinTarget = OfflineAlarmTargetPolicy.MinTarget;
    public const int MaxTarget = OfflineAlarmTargetPolicy.MaxTarget;
    public const int TargetStep = OfflineAlarmTargetPolicy.TargetStep;
    public const int DefaultTarget = OfflineAlarmTargetPolicy.DefaultTarget;

    private static readonly object Gate = new();
    /// <summary>
    /// Stored per user under the roaming application data folder.
    /// </summary>
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ZenbeTro", "sound-alarm.json");

    private static SoundAlarmSettings? _current;

    public bool Enabled { get; set; }
    public bool ExplanationDismissed { get; set; }

    /// <summary>Address of the controlled device, or zero before one is
    /// established.</summary>
    public ulong ControlledDeviceAddress { get; set; }
    public int ControlledDeviceTarget { get; set; }

    /// <summary>
    /// The legacy target, used while no device is controlled.
    /// </summary>
    public int TargetPercent { get; set; } = DefaultTarget;

    public static SoundAlarmSettings Current
    {
        get
        {
            // Lazy-loaded once; all callers share the same instance, so edits through it are seen
            // process-wide.
            lock (Gate) return _current ??= Load();
        }
    }

    /// <summary>Controlled device target when one is established, legacy target otherwise.</summary>
    [JsonIgnore]
    public int EffectiveTargetPercent
        => OfflineAlarmTargetPolicy.Effective(CurrentState());

    /// <summary>
    /// True only when the address matches and that device still has a valid target.
    /// </summary>
    public bool IsLastAssociatedDevice(ulong address)
        => address != 0 && address == ControlledDeviceAddress
           && OfflineAlarmTargetPolicy.HasControlledDevice(CurrentState());

    /// <summary>Snap arbitrary input to a selectable target.</summary>
    public static int ValidTarget(double value)
        => OfflineAlarmTargetPolicy.SnapTarget(value);

    /// <summary>
    /// Adopts a connected device's live charge limit, unless that device is
    /// already the controlled one.
    /// </summary>
    public void ObserveConnectedDevice(ulong address, int? liveLimit)
        => ApplyIfChanged(OfflineAlarmTargetPolicy.ObserveConnectedDevice(CurrentState(), address, liveLimit));

    /// <summary>Records a manual target change for the given device.</summary>
    public void RecordManualChange(ulong address, int target)
        => ApplyIfChanged(OfflineAlarmTargetPolicy.RecordManualChange(CurrentState(), address, target));

    public void SetOfflineTarget(double value)
        => ApplyIfChanged(OfflineAlarmTargetPolicy.SetOfflineTarget(CurrentState(), value));

    public void Save()
    {
        lock (Gate)
        {
            try
            {
                // Re-snapping before writing keeps the file within 50..100 on steps of 5 even if
                // TargetPercent was set directly.
                TargetPercent = ValidTarget(TargetPercent);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Serializes this instance while holding the static Gate, so concurrent saves do
                // not interleave file writes.
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
            catch (Exception ex)
            {
                // Log the message only — never device address/serial detail.
                LoggingHelper.Log("Sound alarm: could not save settings: " + ex.Message, nameof(SoundAlarmSettings));
            }
        }
    }

    private OfflineAlarmTargetState CurrentState()
        => new(ControlledDeviceAddress, ControlledDeviceTarget, TargetPercent);

    private void ApplyIfChanged(OfflineAlarmTargetState next)
    {
        // Compares whole record values so an unchanged state does not rewrite the file on each
        // poll.
        if (next == CurrentState()) return;
        ControlledDeviceAddress = next.ControlledAddress;
        ControlledDeviceTarget = next.ControlledTarget;
        TargetPercent = next.LegacyTarget;
        Save();
    }

    private static SoundAlarmSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var loaded = JsonConvert.DeserializeObject<SoundAlarmSettings>(File.ReadAllText(FilePath));
                if (loaded != null)
                {
                    // Normalizing on load repairs hand-edited or out-of-range files, for example a
                    // legacy value of 73 becomes 75.
                    var normalized = OfflineAlarmTargetPolicy.Normalize(new OfflineAlarmTargetState(
                        loaded.ControlledDeviceAddress,
                        loaded.ControlledDeviceTarget,
                        loaded.TargetPercent));
                    loaded.ControlledDeviceAddress = normalized.ControlledAddress;
                    loaded.ControlledDeviceTarget = normalized.ControlledTarget;
                    loaded.TargetPercent = normalized.LegacyTarget;
                    return loaded;
                }
            }
        }
        catch (Exception ex)
        {
            LoggingHelper.Log("Sound alarm: could not read settings, using defaults: " + ex.Message, nameof(SoundAlarmSettings));
        }
        // A missing, unreadable or null-deserializing file yields defaults: disabled, target 90.
        return new SoundAlarmSettings();
    }
}
