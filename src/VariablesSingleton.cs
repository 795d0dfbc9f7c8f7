/*
 * Holds the app's shared runtime state. DeviceSettingsStructure is a JSON-backed bag of per-device
 * options, with nested power-profile and schedule-entry types. VariablesSingleton is a single
 * lazily created object, reached through Instance, that carries charging flags, power readings,
 * the latest scan results and power ramp-up progress. Readings enter through AddPowerSample, which
 * updates the instant values, forwards new readings to the shared ChargingProfileRecorder and
 * keeps a running mean while charging. Ramp-up tracking runs Start, then any phase updates, then
 * Complete, and each step raises SettingsUpdated with a fixed name.
 */
using ZenbeTro.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using static ZenbeTro.Constants;

namespace ZenbeTro;

/// <summary>
/// When Newtonsoft.Json deserializes into a new instance, properties missing from the stored JSON
/// keep the defaults set here.
/// </summary>
public class DeviceSettingsStructure
{
    public class ExternalPowerProfile
    {
        public string Name { get; set; } = "This device";
        public int ChartXmode { get; set; }
        public int ChartYmode { get; set; }
        /// <summary>
        /// ExtraFields collects JSON properties this class does not map, and Newtonsoft.Json writes
        /// them back on serialization, so a load-then-save round trip keeps them.
        /// </summary>
        public List<ExternalPowerSample> Data { get; set; } = new List<ExternalPowerSample>();

        /// <summary>
        /// Unknown or newer profile fields, preserved without interpretation.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken>? ExtraFields { get; set; } = null;
    }
    public class ExternalPowerSample
    {
        public long Duration { get; set; }
        public double WattHours { get; set; }
        public double Watts { get; set; }

        /// <summary>
        /// These are nullable so that a sample without a reading stays distinct from a reading of
        /// zero.
        /// </summary>
        public double? Amps { get; set; }
        public double? Volts { get; set; }
        public int? ThermalLevel { get; set; }

        /// <summary>
        /// Unknown or newer sample fields, preserved without interpretation.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken>? ExtraFields { get; set; } = null;
    }

    public int WorkMode { get; set; }
    public bool PassthroughDataModeActive { get; set; }
    public int TickerUpdateInterval { get; set; } = 30000;
    public int UnplugWaitDelay { get; set; } = 2000;
    public ulong DeviceAddress { get; set; }
    public string DeviceAddressHex { get; set; } = "00:00:00:00:00:00";
    public bool HardwareLimiterEnabled { get; set; }
    /// <summary>
    /// Same default of 3 as AllowedChargeDropPolicy.ResetDefault and
    /// ApplicationSettings.AllowedChargeDrop.
    /// </summary>
    public int AllowedChargeDrop { get; set; } = 3;
    public bool ForceNightMode { get; set; }
    public bool CompleteDarkMode { get; set; }
    public int SchedulerLastClickedDay { get; set; }
    public int SchedulerLastClickedTask { get; set; }
    public bool ToppingUp { get; set; }
    public bool TopUpEnabled { get; set; }
    public DateTime? SchedulerPauseUntil { get; set; }
    public bool ChargingSchedulerActive { get; set; }
    public bool DisableDeviceCheck { get; set; }
    public bool ColdUnplugDetection { get; set; }
    public int CurrentPowerProfile { get; set; }
    public string DeviceName { get; set; } = Constants.DefaultDeviceName;
    /// <summary>
    /// The literal 85 also appears in DefaultChargingLimit and ApplicationSettings.ChargingLimit;
    /// the three are separate, so changing one default leaves the others as they are.
    /// </summary>
    public int ChargeLimit { get; set; } = 85;
    public bool UseMetricSystem { get; set; } = true;
    public string StringVersionName { get; set; } = "";
    public string StringServiceUUID { get; set; } = "";
    public long Capabilities { get; set; }
    public string PINCode { get; set; } = "";
    public string SerialNumber { get; set; } = "0000000000";
    public bool StealthMode { get; set; }
    public bool BufferedDischargeWhilePaused { get; set; }
    public int CutOffTemperature { get; set; } = 60;
    public int CutOffVoltage { get; set; } = 4200;
    public int CutOffCurrent { get; set; } = 3000;
    public int CutOffWattage { get; set; } = 10000;
    public float MaxChargingTemperature { get; set; } = 60.0f;
    public int CheckPowerStateDelay { get; set; } = 5000;
    public bool HasPowerDeliveryCapability { get; set; }
    public bool DebugSectionUnlocked { get; set; }
    public bool SecretSettingsUnlocked { get; set; }
    public bool HalfPowerModeOnly { get; set; }
    public int? PowerModeBeforeHalfPower { get; set; }
    public int DataPassthroughMode { get; set; }
    public int PassthroughZeroCurrentStrikes { get; set; }
    public bool ChargingSchedulerEnabled { get; set; } = true;
    /// <summary>
    /// The array has seven fixed slots. The constructor fills each one with an empty list, so on a
    /// fresh instance any day index from 0 to 6 can be read without a null check.
    /// </summary>
    public List<ScheduleTimeStructure>[] WeekScheduleArray { get; set; } = new List<ScheduleTimeStructure>[7];
    public int SchedulerBaseEnforcementWindow { get; set; } = 28800;
    public int SchedulerEstimationBuffer { get; set; } = 300;
    public int SchedulerGraceTime { get; set; } = 3600;
    public List<ExternalPowerProfile> DevicePowerProfiles { get; set; } = new List<ExternalPowerProfile>();
    public bool PreventSleepOnLidClosed { get; set; } = true;
    public uint DefaultChargingLimit { get; set; } = 85;
    public int ScanTime { get; set; } = 10;
    public int PowerDeliveryMode { get; set; } = 2;
    public string DeviceType { get; set; } = "";
    public int BleHeartbeatSeconds { get; set; } = BleHeartbeatPolicy.DefaultSeconds;
    public Dictionary<int, ZenbeTro.Settings.ChargingProfileSample> ChargingProfile { get; set; } = new Dictionary<int, ZenbeTro.Settings.ChargingProfileSample>();
    public long ChargingProfileRevision { get; set; }

    public DeviceSettingsStructure()
    {
        for (int i = 0; i < 7; i++)
        {
            WeekScheduleArray[i] = new List<ScheduleTimeStructure>();
        }
    }

    /// <summary>
    /// Equals compares all eleven properties by value. A new property must be added there, or two
    /// entries that differ only in it will count as equal.
    /// </summary>
    public class ScheduleTimeStructure
    {
        /// <summary>
        /// Hour and Minute start at -1, outside the 0..23 and 0..59 clock ranges, so a new entry
        /// has no valid time until both are set.
        /// </summary>
        public int Hour { get; set; } = -1;
        public int Minute { get; set; } = -1;
        public int Day { get; set; }
        public string Content { get; set; } = "";
        public int BaseLevel { get; set; } = 60;
        public int? BaseLimit { get; set; }
        public Guid? Id { get; set; }
        public bool OneTime { get; set; }
        public DateTime? EngagedOccurrence { get; set; }
        public int TopupLevel { get; set; } = 90;
        public bool Active { get; set; }

        public override bool Equals(object? obj)
        {
            // Null or an object of any other type is never equal.
            if (obj is not ScheduleTimeStructure other)
            {
                return false;
            }

            return Day == other.Day &&
                   Content == other.Content &&
                   Hour == other.Hour &&
                   Minute == other.Minute &&
                   BaseLevel == other.BaseLevel &&
                   BaseLimit == other.BaseLimit &&
                   OneTime == other.OneTime &&
                   Id == other.Id &&
                   EngagedOccurrence == other.EngagedOccurrence &&
                   TopupLevel == other.TopupLevel &&
                   Active == other.Active;
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}

/// <summary>
/// Constructed only through Instance, because the constructor is protected. Only the scan-result
/// methods take a lock; every other member is a plain property or field.
/// </summary>
public class VariablesSingleton
{
    public string HardwareVersion { get; set; }
    public string FirmwareVersion { get; set; }
    public bool chargingIntentionallyPaused { get; set; }

    private static VariablesSingleton _instance;

    public uint targetChargeLevel { get; set; }
    public bool intendedDisconnect { get; set; }
    public bool isControlEngineActive { get; set; }
    public bool isScanEngineActive { get; set; }
    public bool chargingSchedulerActive { get; set; }
    public ulong CurrentDeviceAddress = 0;
    public float AveragePower { get; set; }

    public double AverageWhPerPercentage { get; set; }
    public float InstantPower { get; set; }
    public float InstantAmps { get; set; }

    /// <summary>
    /// Created once for the life of the instance; AddPowerSample forwards new readings to it.
    /// </summary>
    public ZenbeTro.Engines.ChargingProfileRecorder ChargingProfileRecorder { get; } = new(null);

    // store power measurement stats
    private int _powerSampleCount = 0;

    public ZenbeTro.Settings.GeneralSettings GeneralSettings { get; set; }
    public DeviceSettingsStructure settings { get; set; }
    
    public bool SystemIsSleeping { get; set; }
    public bool isSuspended { get; set; }
    public bool deviceScanStoppedByUser { get; set; }
    /// <summary>
    /// A separate public field from the AveragePower property. AddPowerSample and ResetPowerAverage
    /// change only the property, so this field keeps its start value of 10.0 unless it is set
    /// elsewhere.
    /// </summary>
    public float averagePower = 10.0f;
    /// <summary>
    /// GetDeviceTypeName reads the SysanixServiceUuid entry with the indexer, so removing that key
    /// makes it throw KeyNotFoundException.
    /// </summary>
    public Dictionary<Guid, String> DeviceTypes = new()
    {
        { Constants.SysanixServiceUuid, "Sysanix C v2" }
    };
    
    // Global scan results storage
    private readonly ConcurrentBag<MyScanResult> _globalScanResults = new ConcurrentBag<MyScanResult>();
    /// <summary>
    /// Each scan-result method changes the bag in several steps (drain, then refill). Holding this
    /// lock across those steps means no other scan-result method sees the bag half cleared.
    /// </summary>
    private readonly object _scanResultsLock = new object();
    
    // Power Ramp Up Tracking
    public bool IsPowerRampUpInProgress { get; set; }
    public DateTime? PowerRampUpStartTime { get; set; }
    public string? PowerRampUpPhase { get; set; }
    public double PowerRampUpInitialWatts { get; set; }
    public double PowerRampUpCurrentWatts { get; set; }
    public string? PowerRampUpTemporaryMode { get; set; }

    // Event for settings updates that doesn't create a settings loop
    public delegate void SettingsUpdatedHandler(string propertyName);
    public event SettingsUpdatedHandler? SettingsUpdated;

    protected VariablesSingleton()
    {
        AveragePower = 0.0f;
        chargingIntentionallyPaused = false;
        targetChargeLevel = 90;
        intendedDisconnect = false;
        isControlEngineActive = false;
        isScanEngineActive = false;
        chargingSchedulerActive = false;
        settings = new DeviceSettingsStructure();
        GeneralSettings = new ZenbeTro.Settings.GeneralSettings();
        
        IsPowerRampUpInProgress = false;
        PowerRampUpStartTime = null;
        PowerRampUpPhase = null;
        PowerRampUpInitialWatts = 0.0;
        PowerRampUpCurrentWatts = 0.0;
        PowerRampUpTemporaryMode = null;
    }

    public static VariablesSingleton Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new VariablesSingleton();
            }
            return _instance;
        }
    }

    // Method to announce settings updates
    public void AnnounceSettingsUpdated(string propertyName)
    {
        // Handlers run synchronously on the calling thread; with no subscribers the
        // null-conditional call does nothing.
        SettingsUpdated?.Invoke(propertyName);
    }
    
    /// <summary>
    /// Instant values update on every call. isNewReading gates only the recorder, so a repeated
    /// reading still counts toward AveragePower while charging.
    /// </summary>
    public void AddPowerSample(double watts, double amps, double volts, bool isCharging,
        ZenbeTro.Engines.ChargingProfileRecorder.BleSession session, bool isNewReading = true)
    {
        // Always update instant power readings regardless of charging state
        InstantPower = (float)watts;
        InstantAmps = (float)amps;

        // Only record a new reading; a duplicate (the device re-reported the same cached
        // value) is ignored.
        if (isNewReading)
        {
            // An ArrivedUtc equal to its type's default value is passed as null rather than as
            // that zero timestamp.
            ChargingProfileRecorder.AddSample(amps, volts, isCharging, session.Address, session.Generation,
                session.ArrivedUtc == default ? null : session.ArrivedUtc);
        }

        if (isCharging)
        {
            // average power stat
            _powerSampleCount += 1;
            // Incremental mean. Starting from 0, samples of 10 W then 20 W give 0 + (10 - 0) / 1 =
            // 10, then 10 + (20 - 10) / 2 = 15, which is the mean of the two samples.
            AveragePower = (float)(AveragePower + (watts - AveragePower) / _powerSampleCount);
        }
    }

    /// <summary>
    /// After a reset, the next charging sample sets AveragePower to exactly its own watts, because
    /// the count becomes 1.
    /// </summary>
    public void ResetPowerAverage()
    {
        _powerSampleCount = 0;
        AveragePower = 0.0f;
    }
    
    public string GetDeviceTypeName()
    {
        return DeviceTypes[Constants.SysanixServiceUuid];
    }
    
    /// <summary>
    /// Updates the global scan results storage
    /// </summary>
    public void UpdateGlobalScanResults(List<MyScanResult> scanResults)
    {
        // Replaces the whole set: the bag is drained, then each result is added. A null list
        // leaves the set empty. ConcurrentBag keeps no order, so GetGlobalScanResults may return
        // the results in a different order.
        lock (_scanResultsLock)
        {
            // Clear existing results
            while (_globalScanResults.TryTake(out _)) { }
            
            // Add new results
            if (scanResults != null)
            {
                foreach (var result in scanResults)
                {
                    _globalScanResults.Add(result);
                }
            }
        }
    }
    
    /// <summary>
    /// Gets a snapshot of the current global scan results
    /// </summary>
    public List<MyScanResult> GetGlobalScanResults()
    {
        lock (_scanResultsLock)
        {
            // The returned list is new, but its elements are the same objects that are stored in
            // the bag.
            return _globalScanResults.ToList();
        }
    }
    
    /// <summary>
    /// Clears the global scan results storage
    /// </summary>
    public void ClearGlobalScanResults()
    {
        lock (_scanResultsLock)
        {
            while (_globalScanResults.TryTake(out _)) { }
        }
    }
    
    /// <summary>
    /// Removes a specific device from the global scan results
    /// </summary>
    public void RemoveDeviceFromGlobalResults(ulong deviceAddress)
    {
        lock (_scanResultsLock)
        {
            // Takes a snapshot, drains the bag, then re-adds every entry whose address differs.
            // Every entry with the given address is removed, duplicates included; an address not
            // present leaves the contents unchanged.
            var currentResults = _globalScanResults.ToList();
            while (_globalScanResults.TryTake(out _)) { }
            
            foreach (var result in currentResults)
            {
                if (result.deviceAddress != deviceAddress)
                {
                    _globalScanResults.Add(result);
                }
            }
        }
    }
    
    #region Power Ramp Up Tracking Methods
    
    /// <summary>
    /// Starts tracking a power ramp up process
    /// </summary>
    public void StartPowerRampUpTracking(double initialWatts)
    {
        // Stamps the local start time, which also serves as the token that the delayed clear in
        // CompletePowerRampUpTracking compares against. A restart within the five seconds
        // therefore keeps the new run's state.
        IsPowerRampUpInProgress = true;
        PowerRampUpStartTime = DateTime.Now;
        PowerRampUpPhase = "PDMO2";
        PowerRampUpInitialWatts = initialWatts;
        PowerRampUpCurrentWatts = initialWatts;
        PowerRampUpTemporaryMode = null;
        
        AnnounceSettingsUpdated("PowerRampUpStarted");
    }
    
    /// <summary>
    /// Updates the current phase of power ramp up
    /// </summary>
    public void UpdatePowerRampUpPhase(string phase, double currentWatts, string? temporaryMode = null)
    {
        // Ignored unless a ramp-up is in progress. temporaryMode defaults to null, so a call that
        // omits it clears any earlier temporary mode.
        if (IsPowerRampUpInProgress)
        {
            PowerRampUpPhase = phase;
            PowerRampUpCurrentWatts = currentWatts;
            PowerRampUpTemporaryMode = temporaryMode;
            
            AnnounceSettingsUpdated("PowerRampUpPhaseChanged");
        }
    }
    
    /// <summary>
    /// Completes power ramp up tracking
    /// </summary>
    public void CompletePowerRampUpTracking(bool success, double finalWatts)
    {
        // Acts only while a ramp-up is in progress, so a second call does nothing. The final phase
        // stays visible, lowercased, in GetPowerRampUpStatusSummary until the delayed clear runs.
        if (IsPowerRampUpInProgress)
        {
            IsPowerRampUpInProgress = false;
            PowerRampUpPhase = success ? "COMPLETED" : "FAILED";
            PowerRampUpCurrentWatts = finalWatts;
            PowerRampUpTemporaryMode = null;
            
            AnnounceSettingsUpdated("PowerRampUpCompleted");
            
            // Auto-clear the phase after 5 seconds unless a new ramp up has started
            var rampUpStartTime = PowerRampUpStartTime;
            // Runs on a thread-pool thread and raises no SettingsUpdated event.
            // IsPowerRampUpInProgress is already false and the temporary mode is already null, so
            // the clear leaves both alone.
            Task.Run(async () => {
                await Task.Delay(5000);
                // Equal only if StartPowerRampUpTracking has not run since then, because each
                // start assigns a fresh DateTime.Now.
                if (PowerRampUpStartTime == rampUpStartTime)
                {
                    PowerRampUpStartTime = null;
                    PowerRampUpPhase = null;
                    PowerRampUpInitialWatts = 0.0;
                    PowerRampUpCurrentWatts = 0.0;
                }
            });
        }
    }
    
    /// <summary>
    /// Gets a summary of the current power ramp up status
    /// </summary>
    public string GetPowerRampUpStatusSummary()
    {
        // Idle case: nothing is in progress and the phase has been cleared or was never set.
        if (!IsPowerRampUpInProgress && PowerRampUpPhase == null)
            return "No rampup activity";
            
        if (!IsPowerRampUpInProgress)
        {
            // Duration is measured from the start to now, not to completion, so it grows on every
            // read. A 3.2 s ramp-up read 2 s after it finished shows "Rampup completed (took
            // 5.2s)".
            var duration = PowerRampUpStartTime.HasValue ? 
                $" (took {(DateTime.Now - PowerRampUpStartTime.Value).TotalSeconds:F1}s)" : "";
            return $"Rampup {PowerRampUpPhase?.ToLower()}{duration}";
        }
        
        // With phase "PDMO2", 12.34 W and 1.27 s elapsed, the result is "Rampup in progress: PDMO2
        // - 12.3W (1.3s)", since F1 rounds to one decimal.
        var currentDuration = PowerRampUpStartTime.HasValue ? 
            $"{(DateTime.Now - PowerRampUpStartTime.Value).TotalSeconds:F1}s" : "?s";
            
        var phase = PowerRampUpPhase ?? "unknown";
        var watts = $"{PowerRampUpCurrentWatts:F1}W";
        
        return $"Rampup in progress: {phase} - {watts} ({currentDuration})";
    }
    
    #endregion
}
