/*
 * Fixed header geometry for portrait, landscape and per-page compact variants, plus two helpers.
 * BelowBluetoothBanner trims a top inset and band height when a banner sits above the header.
 * IsLandscape delegates to LandscapeLayoutRules, so the header and the window share one
 * width-greater-than-height rule.
 */
using System;
namespace ZenbeTro.Services.Layout;
public static class HeaderLayoutRules
{
	// Header geometry for the WPF shell in portrait and landscape.
	public const double LandscapeTopInset = 36;
	public const double LandscapeTitleRowHeight = 27;
	public const double LandscapeSubtitleTopMargin = 2;
	public const double LandscapeSubtitleLineHeight = 12;
	public const double LandscapeBottomPadding = 6;
	/// <summary>
	/// The sum of the five landscape parts: 36 + 27 + 2 + 12 + 6 = 83.
	/// </summary>
	public const double LandscapeBandMinHeight = LandscapeTopInset + LandscapeTitleRowHeight + LandscapeSubtitleTopMargin + LandscapeSubtitleLineHeight + LandscapeBottomPadding;
	public const double PortraitIconSize = 34;
	public const double PortraitIconGap = 12;
	public const double PortraitTitleFontSize = 25;
	public const double PortraitSubtitleFontSize = 11;
	public const double PortraitSubtitleTopMargin = 6;
	public const double LandscapeIconSize = 26;
	public const double LandscapeIconGap = 8;
	public const double LandscapeTitleFontSize = 20;
	public const double LandscapeSubtitleFontSize = 9;

	/// <summary>
	/// Each compact page has its own inset, subtitle margin and band minimum. The inset and band
	/// are in the shape BelowBluetoothBanner takes.
	/// </summary>
	public const double SettingsCompactTopInset = 42;
	public const double SettingsCompactSubtitleTopMargin = 3.5;
	public const double SettingsCompactBandMinHeight = 90;
	public const double ScheduleCompactTopInset = 39;
	public const double ScheduleCompactSubtitleTopMargin = 5;
	public const double ScheduleCompactBandMinHeight = 88;
	public const double HelpCompactTopInset = 41.5;
	public const double HelpCompactSubtitleTopMargin = 2.5;
	public const double HelpCompactBandMinHeight = 88;
	public const double HardwareCompactTopInset = 38.5;
	public const double HardwareCompactSubtitleTopMargin = 4.5;
	public const double HardwareCompactBandMinHeight = 87;

	internal static (double TopInset, double MinHeight) BelowBluetoothBanner(double top, double band)
	{
		// Caps the top inset at 8 and shrinks the band by what was removed, never below the inset.
		var inset = Math.Min(top, 8.0);
		// Example: top 42 and band 90 give inset 8 and height 90 - 34 = 56. With top 5 the inset
		// stays 5 and the band stays unchanged. The Max keeps a very short band from dropping
		// below the inset.
		return (inset, Math.Max(inset, band - (top - inset)));
	}

	public static bool IsLandscape(double width, double height)
	{
		return LandscapeLayoutRules.IsLandscape(width, height);
	}
}
