namespace ZenbeTro.Services.Firmware;

/// <summary>
/// FirmwareUpdateGate — one process-wide flag saying a firmware OTA is in
/// progress. A plain volatile bool.
/// </summary>
public static class FirmwareUpdateGate
{
    /// <summary>
    /// volatile gives readers on other threads the latest write. Setting it is not an atomic
    /// check-and-set.
    /// </summary>
    private static volatile bool updating;

    /// <summary>True while a firmware OTA session is running.</summary>
    public static bool IsUpdating { get => updating; set => updating = value; }
}
