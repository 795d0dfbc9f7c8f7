namespace ZenbeTro
{
    /// <summary>Why a BLE scan session ended: stopped by a caller, or its time ran out.</summary>
    public enum ScanEndReason
    {
        Stopped,
        TimedOut,
    }
}
