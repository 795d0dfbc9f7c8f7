using ZenbeTro.Engines.Battery;
using ZenbeTro.Settings;

namespace ZenbeTro.Engines;

/// <summary>
/// Owns a battery level's charging step and its paired live samples (charger amps/volts and the
/// watts they make). Normalized energy uses <see cref="ChargingIntervalEnergy"/>. This class
/// alone decides whether each sample belongs to the currently open step.
/// </summary>
public sealed class ChargingProfileRecorder
{
    /// <summary>The device and charger both cap the level at 100 %.</summary>
    public const int MaxKeys = 100;

    /// <summary>Upper bound for profile percentage keys; both device and charger cap at 100 %.</summary>
    public const int MaxPercent = MaxKeys;

    /// <summary>Profile step duration bounds in seconds.</summary>
    public const double MinDurationSeconds = 1;
    public const double MaxDurationSeconds = 3600;

    /// <summary>Plausibility limits for charger readings.</summary>
    public const double MaxAmps = 10;
    public const double MaxVolts = 60;
    public const double MaxWatts = 300;

    private readonly Func<DateTime> utcClock;
    private StepWindow? open;
    private readonly object gate = new();

    /// <param name="utcClock">Clock used when a sample has no timestamp; defaults to
    /// <see cref="DateTime.UtcNow"/>.</param>
    public ChargingProfileRecorder(Func<DateTime>? utcClock = null)
    {
        this.utcClock = utcClock ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Feed one live charger sample: amps and volts from the charger. Ignored unless a step is
    /// open for the same address and link and both values are within the plausibility limits;
    /// a non-charging sample drops the open step. No window means display only.
    /// </summary>
    public void AddSample(double amps, double volts, bool charging, ulong address, long link, DateTime? sampledUtc = null)
    {
        lock (gate)
        {
            // Samples from any other device or link generation are ignored. A stale connection
            // therefore cannot feed the current step.
            if (open is null || open.Address != address || open.Link != link)
            {
                return;
            }
            // Losing charging ends the step. A later level change then opens a fresh window
            // instead of completing across the pause.
            if (!charging)
            {
                open = null;
                return;
            }
            // The power check is needed on top of the separate amp and volt checks. For example,
            // 10 A and 60 V each pass, but together make 600 W, which exceeds MaxWatts.
            if (!IsPlausibleAmps(amps) || !IsPlausibleVolts(volts) ||
                amps * volts > MaxWatts)
            {
                return;
            }
            double watts = amps * volts;
            var timestamp = sampledUtc ?? utcClock();
            // A paired reading is stored only when the energy accumulator accepts the sample. This
            // keeps the averages and the integral built from the same points.
            if (!open.Energy.Add(timestamp, watts))
            {
                return;
            }
            open.Readings.Add(new PairedReading(timestamp, amps, volts, watts));
        }
    }

    /// <summary>
    /// Feed one battery-level notification. <paramref name="level"/> is the device's full
    /// percentage (0-100); a value outside that range drops the open step. Call with
    /// <paramref name="charging"/> from the same notification's charging-state flag.
    /// </summary>
    /// <param name="heartbeatSeconds">Active BLE heartbeat cadence for the step that opens;
    /// it sets that step's gap tolerance.</param>
    public Step? OnLevelChanged(int level, bool charging, bool connected, ulong address, long link,
        bool sleeping, DateTime utcNow, int heartbeatSeconds = BleHeartbeatPolicy.DefaultSeconds)
    {
        lock (gate)
        {
            // Any level outside 0 to 100 drops the open step. So does a level that is not
            // charging, a sleeping or disconnected device, or a zero address.
            if (level is < 0 or > MaxPercent || !charging || sleeping || !connected ||
                address == 0)
            {
                open = null;
                return null;
            }
            if (open is null || open.Address != address || open.Link != link)
            {
                open = Start(level, address, link, utcNow, heartbeatSeconds);
                return null;
            }
            // A repeated level notification keeps the current window and its start time.
            if (level == open.StartLevel)
            {
                return null;
            }
            // Same-session +1 infers consecutive stop times. Skips and descents close nothing and
            // replace the open interval deliberately.
            Step? completed = level == open.StartLevel + 1 ? Complete(open, utcNow) : null;
            // The new window starts at this notification. Readings from the previous window are
            // discarded with that window.
            open = Start(level, address, link, utcNow, heartbeatSeconds);
            return completed;
        }
    }

    /// <summary>Drop any in-progress step without saving it.</summary>
    public void Reset()
    {
        lock (gate)
        {
            open = null;
        }
    }

    /// <summary>
    /// Battery power poll: an invalid snapshot drops the open step; a valid one changes nothing.
    /// </summary>
    public void OnBatteryPoll(BatteryPowerSnapshot snapshot)
    {
        // Only an invalid poll has an effect. Reset takes the lock itself.
        if (!snapshot.IsValid)
        {
            Reset();
        }
    }

    public void InvalidateLink(ulong address, long link)
    {
        lock (gate)
        {
            if (open is not null && open.Address == address && open.Link == link)
            {
                open = null;
            }
        }
    }

    /// <summary>
    /// Store a sample at an index after sanitizing it like every other write. This never touches
    /// the settings store.
    /// </summary>
    /// <returns>A new map with the sanitized sample at the index, or an unchanged copy when the
    /// index is out of range.</returns>
    public static Dictionary<int, ChargingProfileSample> With(
        IReadOnlyDictionary<int, ChargingProfileSample> current, int index, ChargingProfileSample sample)
    {
        // The whole map is re-sanitized on every write, so earlier bad entries are dropped as
        // well.
        var cleaned = Normalize(current);
        var safe = Sanitize(sample);
        // A sample whose duration is invalid is discarded. The other entries are still returned.
        if (index >= 0 && index < MaxKeys && safe is not null)
        {
            cleaned[index] = safe;
        }
        return cleaned;
    }

    /// <summary>
    /// Reject malformed samples so charging never fails because a history file was hand-edited:
    /// only keys inside 0-<see cref="MaxKeys"/> survive, and each kept sample is range-checked,
    /// with impossible non-duration values dropped to null.
    /// </summary>
    public static Dictionary<int, ChargingProfileSample> Normalize(
        IEnumerable<KeyValuePair<int, ChargingProfileSample>>? stored)
    {
        var cleaned = new Dictionary<int, ChargingProfileSample>();
        if (stored is null)
        {
            return cleaned;
        }
        foreach (var (index, sample) in stored)
        {
            // Stored keys outside 0 to 99 are skipped. Duplicate keys resolve to the last valid
            // one.
            if (index is < 0 or >= MaxKeys)
            {
                continue;
            }
            var sane = Sanitize(sample);
            if (sane is not null)
            {
                cleaned[index] = sane;
            }
        }
        return cleaned;
    }

    /// <summary>
    /// Merge a freshly loaded file into the live map without losing an optimistic save made
    /// while the load was still in flight: stored entries only fill keys the live map lacks.
    /// </summary>
    public static Dictionary<int, ChargingProfileSample> MergeStored(
        IReadOnlyDictionary<int, ChargingProfileSample> current, IReadOnlyDictionary<int, ChargingProfileSample> stored)
    {
        var merged = Normalize(current);
        foreach (var (index, sample) in Normalize(stored))
        {
            // TryAdd gives live entries precedence. A stored entry fills only a key that the live
            // map lacks.
            merged.TryAdd(index, sample);
        }
        return merged;
    }

    internal static bool IsPlausibleAmps(double amps)
    {
        return double.IsFinite(amps) && amps > 0 && amps <= MaxAmps;
    }

    internal static bool IsPlausibleVolts(double volts)
    {
        return double.IsFinite(volts) && volts > 0 && volts <= MaxVolts;
    }

    private static StepWindow Start(int level, ulong address, long link, DateTime utcNow, int heartbeatSeconds)
    {
        return new StepWindow
        {
            StartLevel = level,
            StartUtc = utcNow,
            Address = address,
            Link = link,
            Energy = new ChargingIntervalEnergy(utcNow, heartbeatSeconds),
        };
    }

    /// <summary>
    /// Close the step at the level's stop time: average the paired charger readings taken within
    /// the step and integrate its energy.
    /// </summary>
    private static Step? Complete(StepWindow window, DateTime utcNow)
    {
        // A start level of 100 is a valid percentage but has no key, since keys run from 0 to 99.
        // A step starting there is never stored.
        if (window.StartLevel is < 0 or >= MaxKeys)
        {
            return null;
        }
        double duration = (utcNow - window.StartUtc).TotalSeconds;
        if (duration < MinDurationSeconds || duration > MaxDurationSeconds)
        {
            return null;
        }
        var sample = new ChargingProfileSample { DurationSeconds = duration };
        int count = 0;
        double ampSum = 0, voltSum = 0, wattSum = 0;
        foreach (var reading in window.Readings)
        {
            // Only readings between the step's start and stop times are averaged.
            if (reading.AtUtc < window.StartUtc || reading.AtUtc > utcNow)
            {
                continue;
            }
            count++;
            ampSum += reading.Amps;
            voltSum += reading.Volts;
            wattSum += reading.Watts;
        }
        // When no reading was paired, Watts, Amps and ChargerVolts stay null instead of 0. Zero
        // would read as a real measurement.
        if (count > 0)
        {
            sample.Watts = wattSum / count;
            sample.Amps = ampSum / count;
            sample.ChargerVolts = voltSum / count;
        }
        // This can be null when coverage is too sparse, while the duration is still kept.
        sample.WattHours = window.Energy.GetWattHours(utcNow);
        return new Step(window.StartLevel, sample);
    }

    private static ChargingProfileSample? Sanitize(ChargingProfileSample? sample)
    {
        if (sample is null)
        {
            return null;
        }
        // The lower bound of double.Epsilon rejects a zero duration but accepts any positive one.
        if (!IsFiniteInRange(sample.DurationSeconds, double.Epsilon, MaxDurationSeconds))
        {
            return null;
        }
        return new ChargingProfileSample
        {
            DurationSeconds = sample.DurationSeconds,
            Watts = FiniteOrNull(sample.Watts, 0, MaxWatts),
            Amps = FiniteOrNull(sample.Amps, 0, MaxAmps),
            WattHours = FiniteOrNull(sample.WattHours, 0, double.MaxValue),
            ChargerVolts = FiniteOrNull(sample.ChargerVolts, 0, MaxVolts),
            ThermalLevel = FiniteOrNull(sample.ThermalLevel, 0, double.MaxValue),
        };
    }

    private static bool IsFiniteInRange(double? value, double min, double max)
    {
        return value is { } number && double.IsFinite(number) && number >= min && number <= max;
    }

    private static double? FiniteOrNull(double? value, double min, double max)
    {
        return IsFiniteInRange(value, min, max) ? value : null;
    }

    /// <summary>A completed step: its level index and measured sample.</summary>
    public readonly record struct Step(int Index, ChargingProfileSample Sample);

    /// <summary>Identity of a BLE session: device address, link generation and arrival time.</summary>
    public readonly record struct BleSession(ulong Address, long Generation, DateTime ArrivedUtc);

    private sealed class StepWindow
    {
        public int StartLevel;
        public DateTime StartUtc;
        public ulong Address;
        public long Link;
        public ChargingIntervalEnergy Energy = null!;
        public readonly List<PairedReading> Readings = new();
    }

    private readonly record struct PairedReading(DateTime AtUtc, double Amps, double Volts, double Watts);
}
