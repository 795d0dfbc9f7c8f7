using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZenbeTro.Pages
{
    /// <summary>
    /// Steps a button's action repeatedly while the left mouse button is held on it,
    /// like a spinner control. The action runs once on press and then repeats every
    /// RepeatInterval (four steps per second). The repeat timer only runs while the
    /// button has captured the mouse, so the action can never run after the button
    /// is released — and releasing anywhere, losing the mouse capture, dragging away
    /// or deactivating the window stops it too.
    /// </summary>
    internal sealed class ControlHoldRepeater
    {
        private readonly Button _button;
        private readonly Action _step;
        private readonly Action _begin;
        private readonly Action _end;
        private readonly DispatcherTimer _timer;
        private bool _holding;
        private Window _window;
        private Point _pressPoint;

        /// <summary>Spacing between repeated steps (four per second).</summary>
        public static readonly TimeSpan RepeatInterval = TimeSpan.FromMilliseconds(250);

        public ControlHoldRepeater(
            Button button,
            Action step,
            Action begin = null,
            Action end = null)
        {
            _button = button ?? throw new ArgumentNullException(nameof(button));
            _step = step ?? throw new ArgumentNullException(nameof(step));
            _begin = begin;
            _end = end;
            // A DispatcherTimer ticks on the UI thread, so OnTick and the step run on the same
            // thread as the mouse handlers.
            _timer = new DispatcherTimer { Interval = RepeatInterval };
            _timer.Tick += OnTick;
            button.PreviewMouseLeftButtonDown += OnPreviewMouseDown;
            button.PreviewMouseLeftButtonUp += OnPreviewMouseUp;
            button.PreviewMouseMove += OnPreviewMouseMove;
            button.LostMouseCapture += OnLostMouseCapture;
            button.IsEnabledChanged += (_, _) =>
            {
                // Disabling the button mid-hold ends the hold at once instead of waiting for the
                // next tick.
                if (_holding && !_button.IsEnabled) Stop();
            };
        }

        /// <summary>Ends a hold in progress and releases the button's mouse capture.</summary>
        public void Stop()
        {
            // The end callback runs only when a hold was actually active, so repeated Stop calls
            // (mouse up followed by lost capture) invoke it at most once per begin.
            var wasHolding = _holding;
            _holding = false;
            _timer.Stop();
            if (_window != null) _window.Deactivated -= OnWindowDeactivated;
            _window = null;
            // Releasing capture raises LostMouseCapture, which calls Stop again; _holding is
            // already false by then, so that nested call does nothing further.
            if (_button.IsMouseCaptured) _button.ReleaseMouseCapture();
            if (wasHolding) _end?.Invoke();
        }

        private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marked handled for every button, so the Button's own click handling never runs; the
            // step replaces Click.
            e.Handled = true;
            if (e.ChangedButton != MouseButton.Left || !_button.IsEnabled || _holding) return;

            _button.Focus();
            // Without capture, release outside the button would never be seen, so the hold is
            // refused.
            if (!_button.CaptureMouse()) { Stop(); return; }
            _holding = true;
            _window = Window.GetWindow(_button);
            // Positions are taken relative to the window when there is one, so the drag distance
            // stays correct even when the button itself moves.
            _pressPoint = e.GetPosition((IInputElement)_window ?? _button);
            if (_window != null) _window.Deactivated += OnWindowDeactivated;
            _begin?.Invoke();
            _step();
            // The step can disable the button mid-hold; a (re)started timer must
            // not survive that, or it would keep stepping.
            _timer.Stop();
            if (_holding) _timer.Start();
        }

        private void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Stop();
        }

        private void OnLostMouseCapture(object sender, MouseEventArgs e) => Stop();

        private void OnWindowDeactivated(object sender, EventArgs e) => Stop();

        // A move past a small tolerance while pressed means a drag, not a click.
        private void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            // The threshold of 50 is in device-independent units, measured as straight-line
            // distance from the press point.
            if (!_holding) return;
            if ((e.GetPosition((IInputElement)_window ?? _button) - _pressPoint).Length > 50) Stop();
        }

        private void OnTick(object sender, EventArgs e)
        {
            // Each tick rechecks all hold conditions, so a missed mouse-up or capture loss still
            // stops repeating within one interval.
            if (!_holding || !_button.IsEnabled || !_button.IsMouseCaptured
                || Mouse.LeftButton != MouseButtonState.Pressed)
            {
                Stop();
                return;
            }
            _step();
        }
    }
}
