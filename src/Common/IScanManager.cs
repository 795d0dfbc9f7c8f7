namespace ZenbeTro.Common
{
    public delegate void ScanResultReceivedHandler(MyScanResult result);

    /// <summary>Charger scanning.</summary>
    public interface IScanManager
    {
        ulong PrefferedDeviceAddress { get; }
        bool ScanEnabled { get; }
        event ScanResultReceivedHandler ScanResultReceived;
        void StartDeviceScan();
        void StopDeviceScan();
        void EnableScan();
        void DisableScan();
        void UpdateBLEScanEngine(BLEScanEngine? newScanEngine);
    }
}
