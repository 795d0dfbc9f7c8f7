/*
 * The Fleet promotion may be offered only while unlinked and not dismissed; the intro also
 * requires it not yet shown.
 */
namespace ZenbeTro.Services.Fleet {
    internal static class FleetPromoRules {
        internal static bool CanOffer(bool linked, bool dismissed) => !linked && !dismissed;
        internal static bool CanShowIntro(bool linked, bool dismissed, bool introShown)
            => CanOffer(linked, dismissed) && !introShown;
    }
}
