using System;
namespace ZenbeTro.Services.Layout;
/// <summary>
/// Pure geometry for the Control page: the portrait column, the landscape split, the card
/// columns and the points where narrow rows stack. The panels measure; these rules decide.
/// </summary>
public static class ControlLayoutRules
{
	// The cards panel's side inset and column gap, and the layout panel's gutter.
	public const double SideInset = 12;
	public const double ColumnGap = 12;
	public const double Gutter = 12;

	/// <summary>Narrowest card column; two columns need two of these plus the gap.</summary>
	public const double CardColumnMinimumWidth = 300;

	/// <summary>Widest portrait column for each height tier.</summary>
	public const double SmallColumnMaxWidth = 440;
	public const double MediumColumnMaxWidth = 500;
	public const double LargeColumnMaxWidth = 560;

	/// <summary>Heights below these are Small, then Medium; the rest are Large.</summary>
	public const double SmallHeightLimit = 640;
	public const double MediumHeightLimit = 900;

	/// <summary>The landscape pane takes this share of the width, within its bounds.</summary>
	public const double LandscapePaneShare = 0.38;
	public const double LandscapePaneMinWidth = 320;
	public const double LandscapePaneMaxWidth = 460;

	/// <summary>Horizontal travel that dismisses a swiped card.</summary>
	public const double DismissSwipeDistance = 80;

	/// <summary>Below these widths the compact tiles and the Fleet offer stack.</summary>
	public const double CompactTilesStackWidth = 340;
	public const double FleetOfferStackWidth = 440;

	public static ControlSizeClass SizeClassFor(double height)
	{
		if (height < SmallHeightLimit) return ControlSizeClass.Small;
		if (height < MediumHeightLimit) return ControlSizeClass.Medium;
		return ControlSizeClass.Large;
	}

	/// <summary>
	/// The portrait column: as wide as the window, up to the cap of the window height's tier. An
	/// unmeasured height (0) falls back to the display height.
	/// Example: 1366 wide, 690 high gives the Medium cap, 500.
	/// </summary>
	public static double ColumnWidth(double width, double height, double displayHeight)
	{
		var tier = SizeClassFor(height > 0 ? height : displayHeight);
		var cap = tier switch
		{
			ControlSizeClass.Small => SmallColumnMaxWidth,
			ControlSizeClass.Medium => MediumColumnMaxWidth,
			_ => LargeColumnMaxWidth,
		};
		return Math.Max(0, Math.Min(width, cap));
	}

	/// <summary>Portrait cards line up with the column above them, inside the panel's insets.</summary>
	public static double CardWidth(double width, double height, double displayHeight)
	{
		return Math.Min(CardContentWidth(width), ColumnWidth(width, height, displayHeight));
	}

	/// <summary>The cards panel's width less both side insets, never negative.</summary>
	public static double CardContentWidth(double available)
	{
		return Math.Max(0, available - 2 * SideInset);
	}

	/// <summary>Two columns fit from 2 x 300 + 12 = 612.</summary>
	public static bool TwoCardColumnsFit(double usable)
	{
		return usable >= 2 * CardColumnMinimumWidth + ColumnGap;
	}

	/// <summary>
	/// Example: 1280 wide gives 1280 x 0.38 = 486.4, held to 460.
	/// </summary>
	public static double LandscapePaneWidth(double width)
	{
		var pane = Math.Clamp(width * LandscapePaneShare, LandscapePaneMinWidth, LandscapePaneMaxWidth);
		return Math.Max(0, Math.Min(width, pane));
	}

	/// <summary>What is right of the pane and one gutter, as ControlLayoutPanel arranges it.</summary>
	public static double LandscapeCardAreaWidth(double width)
	{
		return Math.Max(0, width - LandscapePaneWidth(width) - Gutter);
	}

	/// <summary>A mostly sideways travel of at least the dismissal distance, either way.</summary>
	public static bool IsDismissSwipe(double deltaX, double deltaY)
	{
		var sideways = Math.Abs(deltaX);
		return sideways >= DismissSwipeDistance && sideways >= Math.Abs(deltaY);
	}

	public static bool StacksCompactTiles(double width)
	{
		return width < CompactTilesStackWidth;
	}

	public static bool StacksFleetOffer(double width)
	{
		return width < FleetOfferStackWidth;
	}
}
