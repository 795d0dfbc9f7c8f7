using System.Windows.Interop;
using System.Windows;
using System;
namespace ZenbeTro.Services.Layout;
/// <summary>Keeps a dialog window inside the work area of the monitor it is on.</summary>
internal static class DialogWindowFit
{
	/// <summary>
	/// Caps the window's size to the work area and moves it back inside after it is shown and
	/// after each resize.
	/// </summary>
	internal static void Attach(Window window)
	{
		window.SourceInitialized += (_, _) => Fit(window);
		window.Loaded += (_, _) => Fit(window);
		window.SizeChanged += (_, _) =>
		{
			if (window.IsLoaded) Fit(window);
		};
	}

	/// <summary>
	/// The work area of the monitor holding the window, in device-independent pixels; false
	/// before the window has a handle.
	/// </summary>
	internal static bool TryGetWorkArea(Window window, out Rect area)
	{
		area = Rect.Empty;
		var handle = new WindowInteropHelper(window).Handle;
		if (handle == IntPtr.Zero) return false;
		var pixels = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
		var source = PresentationSource.FromVisual(window);
		// Without a composition target the pixels are taken as DIPs (96 dpi).
		var toDips = source?.CompositionTarget?.TransformFromDevice ?? System.Windows.Media.Matrix.Identity;
		var topLeft = toDips.Transform(new Point(pixels.Left, pixels.Top));
		var bottomRight = toDips.Transform(new Point(pixels.Right, pixels.Bottom));
		area = new Rect(topLeft, bottomRight);
		return true;
	}

	private static void Fit(Window window)
	{
		var area = TryGetWorkArea(window, out var found) ? found : SystemParameters.WorkArea;
		window.MaxWidth = Math.Max(1, area.Width);
		window.MaxHeight = Math.Max(1, area.Height);
		// Left and Top are NaN before the window is placed.
		if (double.IsFinite(window.Left) && window.ActualWidth > 0)
		{
			window.Left = LandscapeLayoutRules.ClampOrigin(window.Left, window.ActualWidth, area.Left, area.Width);
		}
		if (double.IsFinite(window.Top) && window.ActualHeight > 0)
		{
			window.Top = LandscapeLayoutRules.ClampOrigin(window.Top, window.ActualHeight, area.Top, area.Height);
		}
	}
}
