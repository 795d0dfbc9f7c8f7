namespace ZenbeTro
{
    /// <summary>Outcome of BluetoothEngine.SilentReconnect.</summary>
    public enum SilentReconnectResult
    {
        Reconnected,
        Failed,
        Cancelled,
    }
}
