/*
 * Guards cold profile reads: Admit checks the requested address against the linked one, and
 * Hydrate loads only after admission. Publishable then rechecks against a fresh link snapshot, so
 * the result is published only if nothing changed.
 */
using ZenbeTro.Settings;

namespace ZenbeTro.Engines;

/// <summary>Correctness decision for one cold profile-settings request.</summary>
public enum ProfileHydrationVerdict
{
    Ready,
    NoRequestedDevice,
    NotLinked,
    WrongDevice,
    LinkChanged,
    WrongProfile,
    Cancelled,
}

/// <summary>Device-link hydration policy for the Control profile cache.</summary>
public static class ControlEngineProfileHydration
{
    /// <summary>Whether a cold profile read may start right now.</summary>
    public static ProfileHydrationVerdict Admit(ulong requestedAddress, ProfileLink link)
    {
        // Zero means no device was requested; it is rejected before the link is resolved.
        if (requestedAddress == 0) return ProfileHydrationVerdict.NoRequestedDevice;
        var linked = ActiveDeviceAddress.Resolve(link.Connected, link.Disconnecting, link.LinkedAddress);
        if (linked == 0) return ProfileHydrationVerdict.NotLinked;
        if (linked != requestedAddress) return ProfileHydrationVerdict.WrongDevice;
        return ProfileHydrationVerdict.Ready;
    }

    /// <summary>Whether a finished cold read may become visible.</summary>
    public static ProfileHydrationVerdict Publishable(
        ulong requestedAddress, ProfileLink admitted, ProfileLink current,
        ulong profileAddress, bool cancelled)
    {
        if (cancelled) return ProfileHydrationVerdict.Cancelled;
        // Checked before addresses, so reconnecting to the same device still discards the read.
        if (current.Generation != admitted.Generation) return ProfileHydrationVerdict.LinkChanged;
        var admission = Admit(requestedAddress, current);
        if (admission != ProfileHydrationVerdict.Ready) return admission;
        // A loader returning another device's profile yields WrongProfile.
        if (profileAddress != requestedAddress) return ProfileHydrationVerdict.WrongProfile;
        return ProfileHydrationVerdict.Ready;
    }

    public static ProfileHydrationVerdict Hydrate<TProfile>(
        ulong requestedAddress, Func<ProfileLink> readLink,
        Func<ulong, TProfile> loadProfile, Func<TProfile, ulong> profileAddressOf,
        Action<TProfile> publish, Func<bool> isCancelled)
    {
        // This snapshot's Generation is the baseline for the post-load check.
        var admitted = readLink();
        var verdict = Admit(requestedAddress, admitted);
        if (verdict != ProfileHydrationVerdict.Ready) return verdict;

        var profile = loadProfile(requestedAddress);
        // Arguments evaluate left to right after loadProfile returns, so a link change or
        // cancellation during the load is caught.
        verdict = Publishable(requestedAddress, admitted, readLink(),
            profileAddressOf(profile), isCancelled());
        if (verdict != ProfileHydrationVerdict.Ready) return verdict;

        // publish runs only when every check passed; otherwise the loaded profile is dropped.
        publish(profile);
        return ProfileHydrationVerdict.Ready;
    }
}
