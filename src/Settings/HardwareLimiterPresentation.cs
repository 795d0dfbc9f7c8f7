namespace ZenbeTro.Settings
{
    /// <summary>
    /// Presentation of the hardware-set limit. An unknown state is shown as set.
    /// </summary>
    public static class HardwareLimiterPresentation
    {
        /// <summary>
        /// What the indicator shows when the hardware limit is unknown. True means it is lit.
        /// </summary>
        public const bool UnknownShownAs = true;

        /// <summary>
        /// A null state falls back to UnknownShownAs, so an unknown hardware limit is shown lit
        /// rather than unlit.
        /// </summary>
        public static bool Shown(bool? known) => known ?? UnknownShownAs;

        /// <summary>A reply of "1" means the hardware limiter is set.</summary>
        public static bool FromHlenReply(string payload) => payload == "1";
    }
}
