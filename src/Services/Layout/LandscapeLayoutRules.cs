/*
 * Pure sizing math for the main window: a landscape test, a fit of a target size into the work
 * area, and clamping of an origin so the window stays on screen. FitSize only ever scales the
 * target down uniformly. StartupSize applies FitSize only when landscape is enabled.
 */
using System;
namespace ZenbeTro.Services.Layout;
public static class LandscapeLayoutRules
{
	public const double TargetWidth = 1280;
	public const double TargetHeight = 800;
	internal const double SettingsWidth = 1200;
	internal const double SettingsHeight = 750;

	public static bool IsLandscape(double width, double height)
	{
		return width > height;
	}

	public static (double Width, double Height) FitSize(double workWidth, double workHeight, double minWidth, double minHeight, double maxWidth, double maxHeight, double targetWidth = TargetWidth, double targetHeight = TargetHeight)
	{
		var scale = 1.0;
		// A work area of 1024x768 gives scale min(1, 0.8, 0.96) = 0.8, so 1024x640 before
		// clamping. A zero or negative work dimension is skipped rather than producing a zero or
		// negative scale.
		if (workWidth > 0) scale = Math.Min(scale, workWidth / targetWidth);
		if (workHeight > 0) scale = Math.Min(scale, workHeight / targetHeight);
		return (
			Width: Clamp(targetWidth * scale, minWidth, maxWidth),
			Height: Clamp(targetHeight * scale, minHeight, maxHeight));
	}

	public static (double Width, double Height)? StartupSize(bool landscapeEnabled, double workWidth, double workHeight, double minWidth, double minHeight, double maxWidth, double maxHeight)
	{
		return landscapeEnabled
			? FitSize(workWidth, workHeight, minWidth, minHeight, maxWidth, maxHeight, TargetWidth, TargetHeight)
			: null;
	}

	public static double ClampOrigin(double origin, double size, double workOrigin, double workSize)
	{
		var maxOrigin = workOrigin + workSize - size;
		// A window larger than the work area pins to the work origin. Example: workOrigin 0,
		// workSize 1000, size 1200 gives maxOrigin -200, so the result is 0.
		if (maxOrigin < workOrigin) return workOrigin;
		return Math.Min(Math.Max(origin, workOrigin), maxOrigin);
	}

	private static double Clamp(double value, double min, double max)
	{
		// Max is applied last, so min wins if min exceeds max.
		return Math.Max(min, Math.Min(max, value));
	}
}
