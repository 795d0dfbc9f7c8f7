/*
 * Pure connection rules plus a stateful dark-mode command gate. Capability checks combine a bit
 * mask with the service GUID, and link checks compare the link number captured when work was built
 * with the current one. The gate expects each built command reported back via Transmitted or
 * Failed for the same link.
 */
namespace ZenbeTro.Engines;

/// <summary>
/// Pure connection decisions. WindowsDevice owns transport and physical
/// validation; these rules decide only whether an observed input proves one
/// intent, currentness, and capability.
/// </summary>
internal static class DeviceConnectionPolicy
{
    internal static readonly Guid FounderEditionService = new("0000ffe0-0000-1000-8000-00805f9b34fb");
    internal static readonly Guid FounderEditionV2Service =
        new("0000ffd0-0000-1000-8000-00805f9b34fb");

    /// <summary>
    /// Bit 2, value 4, of the capability mask; a null mask counts as 0, so no sensor.
    /// </summary>
    internal const long CapaCurrentSensor = 1L << 2;

    /// <summary>
    /// Skips only when there is one candidate, the user opted out, and the nonzero candidate equals
    /// both the linked and saved addresses.
    /// </summary>
    internal static bool CanSkipPhysicalCheck(
        bool singleCandidate, ulong candidate, ulong linkedAddress,
        ulong savedAddress, bool optedOut)
        => singleCandidate && optedOut && candidate != 0
            && candidate == linkedAddress && candidate == savedAddress;

    internal static bool HasCurrentSensor(long? capabilities)
        => (capabilities.GetValueOrDefault() & CapaCurrentSensor) != 0;

    internal static bool IsFounderEdition(Guid? service)
        => service == FounderEditionService
            || service == FounderEditionV2Service;

    /// <summary>
    /// Founder Edition services are excluded even with the sensor bit: mask 4 on ffe0 gives false,
    /// and on a connected non-null other service gives true.
    /// </summary>
    internal static bool SupportsCompleteDarkMode(
        bool connected, Guid? service, long capabilities)
        => connected && service is { } && !IsFounderEdition(service)
            && HasCurrentSensor(capabilities);

    /// <summary>
    /// Needs a non-negative 32-bit mask with bit 21 (0x200000) set, and a service whose lowercase
    /// string form is one of six listed GUIDs; a null service never matches.
    /// </summary>
    internal static bool SupportsChargeDeadline(Guid? service, long? capabilities)
        => capabilities is >= 0 and <= uint.MaxValue
            && (capabilities.Value & 0x200000L) != 0
            && service?.ToString() is
                "0000ffd8-0000-1000-8000-00805f9b34fb" or
                "0000ffef-0000-1000-8000-00805f9b34fb" or
                "0000ffd7-0000-1000-8000-00805f9b34fb" or
                "0000ffee-0000-1000-8000-00805f9b34fb" or
                "0000ffd6-0000-1000-8000-00805f9b34fb" or
                "0000ffaa-0000-1000-8000-00805f9b34fb";

    internal static string DarkModeCommand(bool enabled) => enabled ? "AT+STLH1" : "AT+STLH0";

    internal static long ParseCapabilities(string? stored)
        => long.TryParse(stored, System.Globalization.NumberStyles.Integer,
               System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed : 0;

    internal static bool MayTransmit(long builtForLink, long currentLink, bool connected)
        => connected && builtForLink == currentLink;

    /// <summary>
    /// True only after a reconnect: the link number moved on while the linked address still matches
    /// the requested one per ActiveDeviceAddress.IsSameDevice.
    /// </summary>
    internal static bool IsSameDeviceOnNewLink(
        ulong requestedAddress, long originalLink, ulong linkedAddress,
        long currentLink, bool connected)
        => connected && currentLink != originalLink
           && ActiveDeviceAddress.IsSameDevice(requestedAddress, linkedAddress);

    /// <summary>Whether an explicit panel edit may still become a device write.
    /// Every failed gate returns false.</summary>
    internal static bool MayApplyExplicitClick(
        ZenbeTro.Settings.LocalProfileTarget rendered,
        ZenbeTro.Settings.LocalProfileTarget current,
        ulong settingsAddress, ulong linkedAddress, long currentLink,
        bool connected, Guid? service, long capabilities)
    {
        // Gates run in order: same edit target, editable source, unchanged link generation,
        // rendered address matching linked and settings addresses, then device support.
        if (!ZenbeTro.Settings.OfflineLocalProfilePolicy.SameEditTarget(rendered, current))
            return false;
        if (!ZenbeTro.Settings.OfflineLocalProfilePolicy.CompleteDarkModeEditable(rendered.Source)) return false;
        if (rendered.LinkGeneration != currentLink) return false;
        if (!ActiveDeviceAddress.IsSameDevice(rendered.Address, linkedAddress)) return false;
        if (!ActiveDeviceAddress.IsSameDevice(rendered.Address, settingsAddress)) return false;
        return SupportsCompleteDarkMode(connected, service, capabilities);
    }
}

/// <summary>
/// Builds at most one unprompted dark-mode command per link, and records
/// which link last transmitted or failed. Explicit writes always build a
/// command when the device supports it.
/// </summary>
internal sealed class CompleteDarkModeReadyGate
{
    private long? pendingLink;
    private long? appliedLink;

    public string? TryBuildReadyCommand(long link, bool connected, Guid? service, long capabilities, bool persistedEnabled)
    {
        // Blocks repeats while this link's command is pending or already transmitted; a new link
        // number starts over.
        if (appliedLink == link || pendingLink == link) return null;
        if (!DeviceConnectionPolicy.SupportsCompleteDarkMode(connected, service, capabilities))
            return null;
        pendingLink = link;
        return DeviceConnectionPolicy.DarkModeCommand(persistedEnabled);
    }

    public string? TryBuildExplicitCommand(long link, bool connected, Guid? service, long capabilities, bool enabled)
    {
        if (!DeviceConnectionPolicy.SupportsCompleteDarkMode(connected, service, capabilities))
            return null;
        // Explicit writes bypass that check but still mark the link pending, so a ready command
        // cannot follow on it.
        pendingLink = link;
        return DeviceConnectionPolicy.DarkModeCommand(enabled);
    }

    public void Transmitted(long link)
    {
        if (pendingLink == link) pendingLink = null;
        // Recorded even if another link was pending, so the latest transmission marks its link
        // applied.
        appliedLink = link;
    }

    public void Failed(long link)
    {
        if (pendingLink == link) pendingLink = null;
    }
}
