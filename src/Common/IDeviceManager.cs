namespace ZenbeTro.Common
{
    /// <summary>Connecting to and disconnecting from a charger.</summary>
    public interface IDeviceManager
    {
        Task<bool> ConnectToDeviceAsync(MyScanResult scanResult, CancellationToken cancellationToken);
        Task DisconnectFromDevice();
    }
}
