using System.Runtime.InteropServices;

namespace ZenbeTro.Engines.Battery;

/// <summary>
/// One call to kernel32 GetSystemPowerStatus, so line state, flags and percent come from the same
/// reading.
/// </summary>
public static class SystemPowerStatusNative
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    /// <summary>False when the call failed; <paramref name="status"/> is then all zero.</summary>
    public static bool TryRead(out SystemPowerStatus status) => GetSystemPowerStatus(out status);
}
