/*
 * Wraps the Win32 SetThreadExecutionState call to keep the system and display awake, or to release
 * that request.
 */
using System.Runtime.InteropServices;

namespace ZenbeTro;

public class SleepPreventer
{
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    static extern uint SetThreadExecutionState(uint esFlags);

    const uint ES_AWAYMODE_REQUIRED = 0x00000040;
    const uint ES_CONTINUOUS = 0x80000000;
    const uint ES_DISPLAY_REQUIRED = 0x00000002;
    const uint ES_SYSTEM_REQUIRED = 0x00000001;

    public static void PreventSleep()
    {
        SetThreadExecutionState(ES_CONTINUOUS | ES_DISPLAY_REQUIRED | ES_SYSTEM_REQUIRED);
    }

    public static void AllowSleep()
    {
        // ES_CONTINUOUS alone clears the display and system flags set earlier by the calling
        // thread.
        SetThreadExecutionState(ES_CONTINUOUS);
    }
}
