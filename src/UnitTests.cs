#region
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ZenbeTro.Engines;
#endregion


namespace ZenbeTro;

internal sealed class LaptopAdvertisementFilter
{
    internal const string LaptopNamePrefix = "Sysanix La";
    internal const string LaptopLabel = "Sysanix Laptops";
    private readonly HashSet<ulong> _qualified = [];
    private readonly HashSet<ulong> _refused = [];
    private long? _generation;

    /// <summary>Decides, advertisement by advertisement, who earns a session as a laptop.
    /// An advertisement qualifies by carrying a laptop service UUID, or with no service
    /// UUIDs at all and only the [Sysanix La] local name. One that names a different
    /// service is refused outright, even under the name that would otherwise qualify it.
    /// An address keeps the earned class for the rest of the scan generation; a new
    /// generation starts the screening over.</summary>
    internal bool Accepts(long generation, ulong address, string localName, IEnumerable<Guid> serviceUuids)
    {
        // The first call always resets, since the nullable generation starts unset and equals no
        // long value.
        if (_generation != generation)
        {
            _qualified.Clear();
            _refused.Clear();
            _generation = generation;
        }

        // A qualified address is never re-screened in this generation, so later advertisements
        // that name other services cannot revoke it.
        if (_qualified.Contains(address)) return true;

        bool namesForeignService = false;
        // A null UUID list is treated like an empty one, leaving the decision to the refusal
        // record and the name.
        if (serviceUuids != null)
            foreach (Guid service in serviceUuids)
            {
                if (DesktopChargingPolicy.IsLaptopService(service))
                {
                    _qualified.Add(address);
                    return true;
                }
                namesForeignService = true;
            }

        // Any non-laptop UUID refuses the address, but only when no laptop UUID was met first; a
        // list holding both qualifies it.
        if (namesForeignService)
        {
            _refused.Add(address);
            return false;
        }

        // Reached only when this advertisement names no service, so an address refused earlier in
        // this generation stays refused even if a later advertisement carries the laptop name.
        if (_refused.Contains(address)) return false;

        if (IsLaptopName(localName))
        {
            _qualified.Add(address);
            return true;
        }

        return false;
    }

    /// <summary>The name shown for a discovered laptop. A laptop that advertises no usable
    /// local name is discovered by its service UUID alone and arrives here with a blank
    /// name; it reads as a laptop anyway, not as an unnamed device. A name that is not
    /// blank is shown as the laptop announces it.</summary>
    internal static string DisplayName(string localName) =>
        string.IsNullOrWhiteSpace(localName) ? LaptopLabel : localName;

    private static bool IsLaptopName(string localName) =>
        !string.IsNullOrEmpty(localName) && localName.StartsWith(LaptopNamePrefix, StringComparison.OrdinalIgnoreCase);
}

public class MyScanResult : INotifyPropertyChanged
{
    public string deviceName { get; set; }
    public bool isConnected { get; set; }
    public ulong deviceAddress { get; set; }
    public short RSSI { get; set; }

    public string Display =>
        $"{deviceName}   MAC: {BluetoothEngine.MacToHex(deviceAddress)}   {RSSI} dBm {(isConnected ? "✔" : " ")}";

    public bool IsPowerDiscoveryEnabled { get; private set; }
    public List<Guid> ServiceUuids { get; set; }
    public byte[] ScanRecord { get; set; }
    public bool ConnectedBefore { get; set; }

    /// <summary>
    /// The scan run this entry belongs to.
    /// </summary>
    public long ScanGeneration { get; set; }

    /// <summary>
    /// Equality and hash use only the address, so a fresh result for a known device matches its
    /// existing entry whatever its name, signal strength or scan run.
    /// </summary>
    public override bool Equals(object obj)
    {
        return obj is MyScanResult other && deviceAddress == other.deviceAddress;
    }

    public override int GetHashCode()
    {
        return deviceAddress.GetHashCode();
    }

    public void SetRssi(short rssi)
    {
        RSSI = rssi;
    }

    public void SetPowerDiscoveryDevice(bool isPowerDiscoveryEnabled)
    {
        IsPowerDiscoveryEnabled = isPowerDiscoveryEnabled;
    }

    public MyScanResult(string name, ulong address, int rssi, byte[] record, List<Guid> uuids)
    {
        deviceName = name;
        deviceAddress = address;
        // The cast keeps only the low 16 bits; a value outside the short range wraps instead of
        // failing.
        RSSI = (short)rssi;
        ScanRecord = record;
        ServiceUuids = uuids;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>A scan run, under its own id. Starting one supersedes what came before, and a
/// callback that names a run that has been replaced or ended is not live.</summary>
public sealed class ScanRunLifecycle
{
    private long _generation;
    private bool _active;

    public long Generation => _generation;
    public bool IsActive => _active;

    /// <summary>Starts a new run and returns its id.</summary>
    public long BeginRun()
    {
        _generation++;
        _active = true;
        return _generation;
    }

    /// <summary>Ends the current run; no earlier id stays live.</summary>
    public void EndRun()
    {
        // Ending also advances the id, so even the run just ended stops being live, and a later
        // BeginRun never reissues an old id.
        _generation++;
        _active = false;
    }

    public bool IsLive(long generation) => _active && generation == _generation;
}
