/*
 * Shows the power mode page as an overlay inside the main shell window, on a dim scrim, with at
 * most one overlay open at a time. A static field records the open instance; Present refuses to
 * open another while it is set or while the shell already shows a cover. The cover closes on
 * Escape, on a left click outside the page's card, when the page requests it, or when the shell
 * closes. Every such path leads to the same Close, which guards against running twice, unhooks
 * events, closes the page and asks the shell to remove the overlay.
 */
using ZenbeTro.Dialogs;
using System.Windows.Media;

namespace ZenbeTro.Dialogs
{
    /// <summary>
    /// Hosts the power mode page in the shell's cover layer over a dim scrim.
    /// Escape or a left click outside the card closes it; closing the shell closes it too.
    /// </summary>
    public sealed class PowerModeCover
    {
        /// <summary>
        /// The single live cover. Present refuses while it is set, and Close clears it only when it
        /// still refers to that instance.
        /// </summary>
        private static PowerModeCover _open;

        private readonly MainWindow _shell;
        private readonly PowerModeDialog _page;
        private readonly System.Windows.Controls.Frame _frame;
        private readonly System.Windows.Controls.Grid _root;
        /// <summary>
        /// Close can be reached from several triggers, such as a page request and the shell
        /// closing; this flag lets only the first one act.
        /// </summary>
        private bool _closed;

        private static readonly Brush ScrimBrush = CreateScrimBrush();

        private PowerModeCover(MainWindow shell, PowerModeDialog page)
        {
            _shell = shell;
            _page = page;

            _frame = new System.Windows.Controls.Frame
            {
                NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                Content = page
            };
            _root = new System.Windows.Controls.Grid
            {
                Background = ScrimBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch
            };
            _root.Children.Add(_frame);
            // Preview handlers on the root see keys and clicks before the hosted page does. Right
            // clicks that bubble back up to the root stop there instead of travelling further up
            // the shell.
            _root.PreviewKeyDown += OnPreviewKeyDown;
            _root.PreviewMouseDown += OnScrimPreviewMouseDown;
            _root.MouseRightButtonDown += (s, e) => e.Handled = true;

            _page.CloseRequested += OnCloseRequested;
            // Both subscriptions are removed in Close so neither the page nor the shell keeps
            // calling into a closed cover.
            _shell.Closed += OnShellClosed;
        }

        /// <summary>
        /// Shows the cover with a page bound to the shell's engines. Returns false when
        /// nothing could be shown (no shell, already open, another cover presented, or failure).
        /// </summary>
        public static bool Show(MainWindow shell)
        {
            return Present(shell, true);
        }

        /// <summary>
        /// Shows the cover with a page that is not bound to the shell's engines.
        /// </summary>
        public static bool ShowInert(MainWindow shell)
        {
            return Present(shell, false);
        }

        public static void CloseIfOpen()
        {
            _open?.Close();
        }

        private static bool Present(MainWindow shell, bool bound)
        {
            // Nothing is built when there is no shell, when this cover is already open, or when
            // the shell shows some other cover.
            if (shell == null || _open != null || shell.IsShellCoverPresented)
            {
                return false;
            }

            try
            {
                var page = bound
                    ? new PowerModeDialog(shell.GetControlEngine(), shell.GetBatteryInfo(), shell.GetBatteryEngine())
                    : new PowerModeDialog(null, null, null);
                var cover = new PowerModeCover(shell, page);
                // _open is set before the shell presents the root; if presenting throws, the catch
                // clears it so later attempts are not blocked.
                _open = cover;
                shell.PresentShellCover(cover._root);
                cover._root.Focus();
                return true;
            }
            catch (System.Exception e)
            {
                _open = null;
                Helpers.LoggingHelper.Log("PowerModeCover: open failed: " + e.Message, "PowerModeCover");
                return false;
            }
        }

        public void Close()
        {
            if (_closed)
            {
                return;
            }

            _closed = true;
            if (_open == this)
            {
                _open = null;
            }

            // Unhooking happens after _closed is set and before the page closes. Events raised
            // during teardown therefore cannot call back into this cover.
            _page.CloseRequested -= OnCloseRequested;
            _shell.Closed -= OnShellClosed;
            _page.Close();
            try
            {
                // A failure to dismiss is only logged, so the frame is still cleared and the cover
                // stays marked closed.
                _shell.DismissShellCover(_root);
            }
            catch (System.Exception e)
            {
                Helpers.LoggingHelper.Log("PowerModeCover: dismiss failed: " + e.Message, "PowerModeCover");
            }
            // Detaching the page from the frame releases it from the overlay's visual tree.
            _frame.Content = null;
        }

        private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Escape)
            {
                return;
            }

            e.Handled = true;
            Close();
        }

        private void OnScrimPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clicks inside the card reach the page untouched. Any button outside the card is
            // swallowed, but only the left button closes the cover.
            if (IsPointInCard(e))
            {
                return;
            }

            e.Handled = true;
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                Close();
            }
        }

        private bool IsPointInCard(System.Windows.Input.MouseButtonEventArgs e)
        {
            var cardHost = _page.CardHost;
            // A missing, hidden or zero-sized card counts as absent, so every click is then
            // treated as outside.
            if (cardHost == null || !cardHost.IsVisible || cardHost.RenderSize.Width <= 0 || cardHost.RenderSize.Height <= 0)
            {
                return false;
            }

            // The card's local rectangle is mapped into root coordinates and compared with the
            // mouse position measured against the same root.
            var bounds = cardHost.TransformToVisual(_root)
                .TransformBounds(new System.Windows.Rect(new System.Windows.Point(), cardHost.RenderSize));
            return bounds.Contains(e.GetPosition(_root));
        }

        private void OnCloseRequested()
        {
            Close();
        }

        private void OnShellClosed(object sender, System.EventArgs e)
        {
            Close();
        }

        private static Brush CreateScrimBrush()
        {
            // Black at alpha 77 of 255, about 30% opacity; freezing makes the shared brush
            // immutable so every cover can reuse it.
            var brush = new SolidColorBrush(Color.FromArgb(77, 0, 0, 0));
            brush.Freeze();
            return brush;
        }
    }
}
