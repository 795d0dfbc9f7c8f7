using System.Windows.Controls;
using System.Windows;
namespace ZenbeTro.Services.Layout;
/// <summary>The area a shell page is laid out into: the measured size of the window's content.</summary>
internal static class ShellViewport
{
	// Inherited flag telling pages whether the Bluetooth banner is shown.
	internal static readonly DependencyProperty BluetoothBannerVisibleProperty =
		DependencyProperty.RegisterAttached(
			"BluetoothBannerVisible", typeof(bool), typeof(ShellViewport),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

	/// <summary>
	/// Inherited, so any descendant reads the shell's value.
	/// </summary>
	internal static bool HasBluetoothBanner(DependencyObject element)
	{
		return (bool)element.GetValue(BluetoothBannerVisibleProperty);
	}


	/// <summary>False when nothing has been measured yet: without a window the element
	/// itself is measured, otherwise the window's content.</summary>
	public static bool TryLayoutSize(DependencyObject element, out double width, out double height)
	{
		width = 0;
		height = 0;
		// Measures the window content, not the element, so every page lays out against the same
		// shell area.
		var window = Window.GetWindow(element);
		if (window == null)
		{
			if (element is FrameworkElement measured)
			{
				width = measured.ActualWidth;
				height = measured.ActualHeight;
			}
			// A zero or unmeasured size returns false so callers can retry after layout.
			return IsMeasured(width, height);
		}
		if (window.Content is FrameworkElement content)
		{
			width = content.ActualWidth;
			height = content.ActualHeight;
		}
		return IsMeasured(width, height);
	}

	private static bool IsMeasured(double width, double height)
	{
		return width > 0 && height > 0;
	}
}
