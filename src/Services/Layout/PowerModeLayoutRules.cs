using System;
namespace ZenbeTro.Services.Layout;
/// <summary>
/// Pure geometry for the Power Mode body: where the platform tiles go and whether
/// the footer's hint line still fits beside the toggle. The view measures the text.
/// </summary>
public static class PowerModeLayoutRules
{
	// Width a tile adds around its content.
	public const double TileChromeWidth = 34;

	public const double TogglePadding = 12;
	public const double ToggleGap = 8;

	public static double TileRequiredWidth(double contentWidth)
	{
		// Non-finite measurements count as zero width.
		return Finite(contentWidth) + TileChromeWidth;
	}

	/// <summary>More than one column only when every column can hold its widest tile;
	/// an empty or too-narrow window collapses to one column rather than dividing by zero.</summary>
	public static int TileColumns(int tileCount, double gridWidth, double requiredTileWidth)
	{
		// Zero, one or negative tile counts always give one column.
		if (tileCount <= 1) return 1;
		var available = Finite(gridWidth);
		var required = Finite(requiredTileWidth);
		// Tries the most columns first, so the widest layout that fits wins.
		for (var columns = tileCount; columns > 1; columns--)
		{
			if (available / columns >= required) return columns;
		}
		return 1;
	}

	/// <summary>Row and grid column of one tile.</summary>
	public readonly struct TileSlot
	{
		public TileSlot(int row, int column)
		{
			Row = row;
			Column = column;
		}

		public int Row { get; }
		public int Column { get; }
	}

	/// <summary>
	/// Each tile takes two grid columns, and a short last row is shifted right to center it.
	/// Example: 5 tiles in 3 columns puts row 1 at columns 1 and 3.
	/// </summary>
	public static TileSlot[] PlaceTiles(int tileCount, int columns)
	{
		var count = Math.Max(0, tileCount);
		var columnCount = Math.Max(1, columns);
		var slots = new TileSlot[count];
		for (var index = 0; index < count; index++)
		{
			var row = index / columnCount;
			var tilesInRow = Math.Min(columnCount, count - row * columnCount);
			var firstColumn = columnCount - tilesInRow;
			slots[index] = new TileSlot(row, firstColumn + 2 * (index % columnCount));
		}
		return slots;
	}

	/// <summary>The toggle's outer width: measured label plus padding plus gap.</summary>
	public static double ToggleOuterWidth(double labelWidth)
	{
		return Finite(labelWidth) + TogglePadding + ToggleGap;
	}

	/// <summary>True when the hint line and the toggle fit side by side.</summary>
	public static bool FooterFitsInline(double availableWidth, double hintWidth, double toggleOuterWidth)
	{
		// Non-finite inputs count as zero, so an unmeasured footer reads as fitting.
		return Finite(availableWidth) >= Finite(hintWidth) + Finite(toggleOuterWidth);
	}

	private static double Finite(double value)
	{
		return double.IsFinite(value) ? value : 0;
	}
}
