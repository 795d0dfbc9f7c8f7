namespace ZenbeTro.Services.Layout;
/// <summary>
/// Pure geometry for the Schedule week grid: how many columns fit the body width
/// and how many rows the cells then need.
/// </summary>
public static class ScheduleGridRules
{
	public const double MinimumTileWidth = 240;

	public const int CellCount = 8;

	public static int ColumnsFor(double bodyWidth)
	{
		// Jumps 4, 2, 1 so the 8 cells split into even rows: 960 px or more gives 4 columns, 480
		// gives 2.
		if (bodyWidth >= 4 * MinimumTileWidth) return 4;
		if (bodyWidth >= 2 * MinimumTileWidth) return 2;
		return 1;
	}

	/// <summary>
	/// Ceiling division; columns must be positive. Example: 3 columns give (8 + 2) / 3 = 3 rows.
	/// </summary>
	public static int RowsFor(int columns)
	{
		return (CellCount + columns - 1) / columns;
	}
}
