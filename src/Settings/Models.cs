/*
 * Settings data types serialized with Newtonsoft.Json: a scheduled charge window, hardware limiter
 * settings and update preferences, each property starting from its initializer value.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using ZenbeTro.Engines.Scheduler;

namespace ZenbeTro.Settings
{
    /// <summary>
    /// A new entry starts enabled, with both times at 00:00 and a target level of 80.
    /// </summary>
    public class ScheduleEntry
    {
        // Local time of day the charge window begins.
        public TimeSpan StartTime { get; set; } = TimeSpan.Zero;
        // Local time of day the charge window ends.
        public TimeSpan EndTime { get; set; } = TimeSpan.Zero;
        // Charge limit applied while inside the window.
        public int TargetChargeLevel { get; set; } = 80;
        public bool Enabled { get; set; } = true;
    }

    public class HardwareModeSettings
    {
        /// <summary>
        /// A null value is left out on serialization, so the key is absent from the file until a
        /// value is set.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsHardwareLimiterEnabled { get; set; } = null;
        public bool IsHardwareLimiterActive { get; set; }  // Keep active state as bool
        public int HardwareLimiterMode { get; set; } = 0;
        public double HighPowerThreshold { get; set; } = 0;
        public double LowPowerThreshold { get; set; } = 7.71;
        public int RemeasureTimeMinutes { get; set; } = 60;
        public double PowerInjectionAmount { get; set; } = 0;
        public int SmartModePercentage { get; set; } = 10; // Default value of 10%
    }

    public class UpdateSettings
    {
        /// <summary>
        /// The attribute gives Json.NET the default for its default-value handling, while the
        /// initializer sets true on construction.
        /// </summary>
        [DefaultValue(true)]
        public bool CheckForUpdatesOnStartup { get; set; } = true;
        public bool AutoDownloadUpdates { get; set; } = false;
        public bool AutoInstallUpdates { get; set; } = false;
        /// <summary>
        /// These version strings start as empty strings rather than null.
        /// </summary>
        public string PendingInstalledVersion { get; set; } = "";
        public bool InstallerRelaunchPending { get; set; } = false;
        public string SkippedVersion { get; set; } = "";
        /// <summary>
        /// Starts at DateTime.MinValue, earlier than any real timestamp.
        /// </summary>
        public DateTime LastUpdateCheck { get; set; } = DateTime.MinValue;
        public int UpdateCheckIntervalHours { get; set; } = 24;
    }
}
