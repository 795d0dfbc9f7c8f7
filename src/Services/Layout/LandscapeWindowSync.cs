/*
 * Links one WPF window to the shared preference. User resizes set landscape on or off by aspect
 * and, 200 ms after the last one, store the size. Turning landscape on resizes the window to fit
 * the work area. The first SizeChanged after Attach is ignored, so Attach belongs before the
 * window is shown. _fitting keeps code-driven resizes from counting as user choices, and
 * _pendingFit defers a fit until the window is visible and not minimized.
 */
using System.Windows.Threading;
using System.Windows;
using System;
namespace ZenbeTro.Services.Layout;
internal static class LandscapeWindowSync
{
	internal static LandscapeModePreference Preference => preference.Value;

	/// <summary>
	/// Lazy defers reading the layout file until Preference is first used.
	/// </summary>
	private static readonly Lazy<LandscapeModePreference> preference = new(() =>
		new LandscapeModePreference(LandscapeModePreference.DefaultPath, message => ZenbeTro.Helpers.LoggingHelper.Log(message)));
	private static readonly DispatcherTimer SaveSizeTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
	private static Window? _window;
	private static bool _seenInitialSize;
	private static bool _fitting;
	private static bool _pendingFit;
	private static Size? _pendingWindowSize;

	internal static void Attach(Window window)
	{
		// Only the first window is tracked; later calls return without subscribing.
		if (_window != null) return;
		_window = window ?? throw new ArgumentNullException(nameof(window));
		window.SizeChanged += OnWindowSizeChanged;
		window.StateChanged += OnWindowStateChanged;
		window.IsVisibleChanged += (_, _) => OnWindowStateChanged(window, EventArgs.Empty);
		window.Closing += (_, _) => SaveWindowSize();
		SaveSizeTimer.Tick += (_, _) => SaveWindowSize();
	}

	internal static void ApplyStartupSize(Window window)
	{
		if (window == null) throw new ArgumentNullException(nameof(window));
		var workArea = SystemParameters.WorkArea;
		// A stored size wins. Otherwise a landscape fit of 1280x800 is used, and with landscape
		// off the window keeps its own size.
		var size = Preference.WindowSize
			?? LandscapeLayoutRules.StartupSize(
				Preference.IsEnabled, workArea.Width, workArea.Height,
				window.MinWidth, window.MinHeight, window.MaxWidth, window.MaxHeight);
		if (size == null) return;
		// The upper bound is the work area clamped into Min..Max, so it is never below MinWidth,
		// and a stored 1400 on a 1280-wide work area becomes 1280.
		window.Width = Math.Clamp(size.Value.Width, window.MinWidth, Math.Clamp(workArea.Width, window.MinWidth, window.MaxWidth));
		window.Height = Math.Clamp(size.Value.Height, window.MinHeight, Math.Clamp(workArea.Height, window.MinHeight, window.MaxHeight));
	}

	internal static void SetEnabledByUser(bool enabled)
	{
		Preference.Set(enabled);
		// Turning off cancels a deferred fit. Turning on fits only once a window is attached.
		if (!enabled) _pendingFit = false;
		if (enabled && _window != null) RequestFit();
	}

	private static void OnWindowSizeChanged(object? sender, SizeChangedEventArgs e)
	{
		// The first sizing (Show) is not a user choice; it must not overwrite a
		// stored landscape with portrait on a screen that cannot fit landscape.
		if (!_seenInitialSize)
		{
			_seenInitialSize = true;
			return;
		}
		// Resizes while maximized, minimized or hidden, or during a code fit, change neither the
		// preference nor the saved size.
		if (_fitting || _window!.WindowState != WindowState.Normal || !_window.IsVisible) return;
		Preference.Set(LandscapeLayoutRules.IsLandscape(e.NewSize.Width, e.NewSize.Height));
		_pendingWindowSize = e.NewSize;
		SaveSizeTimer.Stop();
		// Stop then Start restarts the 200 ms countdown, so a drag is saved once, 200 ms after its
		// last size change.
		SaveSizeTimer.Start();
	}

	private static void SaveWindowSize()
	{
		SaveSizeTimer.Stop();
		// With nothing pending, for example on Closing after no resize, nothing is written.
		if (_pendingWindowSize is not { } size) return;
		_pendingWindowSize = null;
		Preference.RememberWindowSize(size.Width, size.Height);
	}

	private static void OnWindowStateChanged(object? sender, EventArgs e)
	{
		// Runs on both state and visibility changes, so a fit deferred while minimized or hidden
		// applies when the window reappears in normal state.
		if (_pendingFit && _window!.WindowState == WindowState.Normal && _window.IsVisible)
		{
			ApplyFit();
		}
	}

	private static void RequestFit()
	{
		if (_window!.WindowState == WindowState.Minimized || !_window.IsVisible)
		{
			_pendingFit = true;
			return;
		}
		ApplyFit();
	}

	private static void ApplyFit()
	{
		_pendingFit = false;
		var workArea = SystemParameters.WorkArea;
		// Fits the 1200x750 settings size rather than the 1280x800 startup target.
		var size = LandscapeLayoutRules.FitSize(
			workArea.Width, workArea.Height,
			_window!.MinWidth, _window.MinHeight, _window.MaxWidth, _window.MaxHeight,
			LandscapeLayoutRules.SettingsWidth, LandscapeLayoutRules.SettingsHeight);
		_fitting = true;
		try
		{
			if (_window.WindowState == WindowState.Maximized)
			{
				_window.WindowState = WindowState.Normal;
			}
			_window.Width = size.Width;
			_window.Height = size.Height;
			_pendingWindowSize = new Size(size.Width, size.Height);
			// Saved at once: the SizeChanged raised during _fitting returns early and would never
			// queue this size.
			SaveWindowSize();
			// Position is clamped after resizing, so the new size is kept within the work area.
			_window.Left = LandscapeLayoutRules.ClampOrigin(_window.Left, size.Width, workArea.Left, workArea.Width);
			_window.Top = LandscapeLayoutRules.ClampOrigin(_window.Top, size.Height, workArea.Top, workArea.Height);
		}
		finally
		{
			// Releases the guard only once WPF has processed the pending SizeChanged,
			// so the resulting size change is recognised as a fit, not a drag.
			_window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => _fitting = false));
		}
	}
}
