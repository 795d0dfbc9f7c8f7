namespace ZenbeTro.Engines.ManualSwitch;

/// <summary>
/// PowerOn is only meaningful while PowerKnown is true; Generation only grows, so older captures
/// can be told apart.
/// </summary>
internal readonly record struct ManualModeState(bool ModeEnabled, bool PowerOn, bool PowerKnown, long Generation, ExpectedFlip? Flip);

/// <summary>
/// The link-loss transition for the manual switch. Manual mode is disabled, the power state is
/// forgotten, the Generation is bumped and the expected flip is dropped. The link helpers decide
/// whether a reply still belongs to the live link.
/// </summary>
internal static class ManualSwitchLinkLoss
{
    /// <summary>
    /// After a drop nothing about the device is assumed: power becomes unknown rather than off, and
    /// the Generation bump makes any earlier capture stale.
    /// </summary>
    internal static ManualModeState AfterLinkLoss(ManualModeState state) => state with
    {
        ModeEnabled = false,
        PowerOn = false,
        PowerKnown = false,
        Generation = state.Generation + 1,
        Flip = null,
    };

    /// <summary>
    /// A captured link of zero never matches, even if the live link is also zero.
    /// </summary>
    internal static bool SameLink(long capturedLink, long liveLink, bool connected) =>
        connected && capturedLink != 0 && capturedLink == liveLink;

    /// <summary>
    /// A reply counts only when its query was claimed and the link it was sent on is still the
    /// connected one.
    /// </summary>
    internal static bool ReplyCounts(bool queryClaimed, long queryLink, long liveLink, bool connected) =>
        queryClaimed && SameLink(queryLink, liveLink, connected);
}
