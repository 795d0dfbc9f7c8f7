/*
 * Lays a dimmed overlay holding a connection page over the main window, then removes it. Show
 * builds the page, wraps it in a frame inside a scrim grid, records the instance in a static slot
 * and hands the grid to the shell. That slot keeps at most one cover open and lets CloseIfOpen
 * reach it. Escape, a left click outside the card, the page's close request and the shell closing
 * all lead to Close, which unhooks events and removes the grid.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZenbeTro.Helpers;
using ZenbeTro.Pages;

namespace ZenbeTro.Dialogs
{
    /// <summary>
    /// In-window cover that embeds the <see cref="ConnectionPage"/> on top
    /// of <see cref="MainWindow"/>’s root content, hosted in its own frame.
    ///
    /// Click the scrim outside the connection card, or press ESC, to dismiss.
    /// Clicks inside the card pass through; right-clicks on the cover are swallowed.
    /// </summary>
    public sealed class ConnectionCover
    {
        /// <summary>
        /// Holds the current cover, or null; it is set before the grid is presented and cleared
        /// only by the instance it points to.
        /// </summary>
        private static ConnectionCover? _open;

        private readonly MainWindow _shell;
        private readonly ConnectionPage _page;
        private readonly Frame _frame;
        private readonly Grid _root;
        /// <summary>
        /// Makes Close run its teardown once, even when several triggers such as ESC and the shell
        /// closing fire.
        /// </summary>
        private bool _closed;

        private ConnectionCover(MainWindow shell, ConnectionPage page)
        {
            _shell = shell;
            _page = page;

            _frame = new Frame
            {
                NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Content = page
            };

            _root = new Grid
            {
                Background = ScrimBrush,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Children = { _frame }
            };

            _root.PreviewKeyDown += OnPreviewKeyDown;
            _root.PreviewMouseDown += OnScrimPreviewMouseDown;
            // Marks right-clicks handled so they stop at the cover.
            _root.MouseRightButtonDown += (s, e) => e.Handled = true;
            _page.CloseRequested += OnCloseRequested;
            _shell.Closed += OnShellClosed;
        }

        public static bool Show(MainWindow shell)
        {
            // Refuses when the shell is null, a cover of this type is already open, or the shell
            // already shows another cover.
            if (shell == null || _open != null || shell.IsShellCoverPresented)
            {
                return false;
            }

            try
            {
                var page = new ConnectionPage(shell, shell, App.SettingsManager);
                page.EnterCoverMode();

                var cover = new ConnectionCover(shell, page);
                _open = cover;
                shell.PresentShellCover(cover._root);
                // Focus lets the grid receive key events, so ESC reaches OnPreviewKeyDown.
                cover._root.Focus();
                return true;
            }
            catch (Exception ex)
            {
                // Reset so a failed open does not block later calls to Show.
                _open = null;
                LoggingHelper.Log("ConnectionCover: open failed: " + ex.Message, "ConnectionCover");
                return false;
            }
        }

        public static void CloseIfOpen()
        {
            _open?.Close();
        }

        public void Close()
        {
            if (_closed)
            {
                return;
            }

            _closed = true;
            // An instance that no longer owns the slot must not clear it.
            if (ReferenceEquals(_open, this))
            {
                _open = null;
            }

            _page.CloseRequested -= OnCloseRequested;
            _shell.Closed -= OnShellClosed;
            _page.Close();

            try
            {
                _shell.DismissShellCover(_root);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("ConnectionCover: dismiss failed: " + ex.Message, "ConnectionCover");
            }

            _frame.Content = null;
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            e.Handled = true;
            Close();
        }

        private void OnScrimPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (IsPointInCard(e))
            {
                return;
            }

            // Clicks outside the card are swallowed for every button, but only the left button
            // dismisses.
            e.Handled = true;
            if (e.ChangedButton == MouseButton.Left)
            {
                Close();
            }
        }

        private bool IsPointInCard(MouseButtonEventArgs e)
        {
            Border? card = _page.CardHost;
            // A missing, hidden or zero-sized card counts as outside, so any click then closes the
            // cover.
            if (card == null || !card.IsVisible || card.RenderSize.Width <= 0 || card.RenderSize.Height <= 0)
            {
                return false;
            }

            // Maps the card's local rectangle into grid coordinates so it can be compared with the
            // click point, which is also taken relative to the grid.
            Rect bounds = card.TransformToVisual(_root).TransformBounds(
                new Rect(new Point(0, 0), card.RenderSize));
            return bounds.Contains(e.GetPosition(_root));
        }

        private void OnCloseRequested()
        {
            Close();
        }

        private void OnShellClosed(object? sender, EventArgs e)
        {
            Close();
        }

        private static readonly Brush ScrimBrush = CreateScrimBrush();

        private static Brush CreateScrimBrush()
        {
            var brush = new SolidColorBrush(Color.FromArgb(0x4D, 0x00, 0x00, 0x00));
            // Frozen so the one static brush is immutable and can be shared by every cover.
            brush.Freeze();
            return brush;
        }
    }
}
