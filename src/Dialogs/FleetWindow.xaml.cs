/*
 * Shows the fleet link status page and drives pairing, status refresh and unlinking through the
 * shared FleetController. Refresh rebuilds all visible state from the controller's link state,
 * this window's busy flags (working, pairing, unlinking) and its message fields (error, success).
 * It runs at construction, on each code edit, before and after each operation, and whenever the
 * controller raises Changed. Button handlers route their work through Perform, which allows one
 * operation at a time, clears messages, turns failures into error and resets the flags afterward.
 * Theme changes swap named brushes in the window's resources, and the sizing handlers keep the
 * sheet within the monitor work area.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ZenbeTro.Dialogs;
using ZenbeTro.Helpers;
using ZenbeTro.Services.Fleet;
using ZenbeTro.Services.Layout;

namespace ZenbeTro.Dialogs
{
    /// <summary>
    /// Sysanix Fleet status page: link a PC to a user's existing sysanix.org/fleet dashboard
    /// (via a Pair Device link or manual code) or manage / refresh / unlink the existing link.
    /// </summary>
    public partial class FleetWindow : Window
    {
        /// <summary>
        /// The controller is a shared instance, so OnFleetChanged marshals onto this window's
        /// dispatcher before touching controls.
        /// </summary>
        private readonly FleetController fleet = FleetController.Instance;
        /// <summary>
        /// True only while Perform is running an action; it disables inputs and makes Perform
        /// reject a second call.
        /// </summary>
        private bool working;
        private bool pairing;
        /// <summary>
        /// Set only inside the unlink action, so Refresh calls made during it do not treat the
        /// link's disappearance as removal from elsewhere.
        /// </summary>
        private bool unlinking;
        /// <summary>
        /// Link state seen by the previous Refresh; a change from true to false is how an outside
        /// removal is detected.
        /// </summary>
        private bool wasLinked;
        /// <summary>
        /// Tracks whether the spinner animation was started, so SetPairingProgress only restarts or
        /// stops it when the state flips.
        /// </summary>
        private bool spinnerRunning;
        /// <summary>
        /// Set on close so dispatcher callbacks that were already queued skip Refresh.
        /// </summary>
        private bool closed;
        /// <summary>
        /// These messages persist across Refresh calls until Perform clears them or a handler
        /// replaces them.
        /// </summary>
        private string? error;
        private string? success;

        // Shown when the link disappears without this window unlinking it.
        private const string RemovedMessage = "This PC was removed from Sysanix Fleet.";
        private const string MalformedCodeMessage = "That doesn't look like a Sysanix pairing code.";

        public FleetWindow()
        {
            InitializeComponent();
            // Seeding from the current state means a PC that is unlinked when the window opens
            // never shows RemovedMessage.
            wasLinked = fleet.IsLinked;
            ApplyStatusBrushes();
            fleet.Changed += OnFleetChanged;
            ShellThemeHelper.ThemeChanged += OnShellThemeChanged;
            // Both event sources outlive this window. Unsubscribing here stops them from keeping
            // it alive or refreshing it after it closes.
            Closed += (_, _) =>
            {
                closed = true;
                fleet.Changed -= OnFleetChanged;
                ShellThemeHelper.ThemeChanged -= OnShellThemeChanged;
            };
            Refresh();
        }

        private void OnFleetChanged()
        {
            // Skips queueing work on a dispatcher that is shutting down.
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
            // The closed check runs when the callback executes, because the window can close
            // between queueing and running.
            Dispatcher.BeginInvoke(new Action(() => { if (!closed) Refresh(); }));
        }

        private void OnShellThemeChanged(object? sender, EventArgs e) => ApplyStatusBrushes();

        /// <summary>
        /// Light and the default theme get fixed frozen brushes. High contrast reuses the shell's
        /// own resources, and TryFindResource stores null for any key it can't find.
        /// </summary>
        private void ApplyStatusBrushes()
        {
            switch (ShellThemeHelper.CurrentTheme)
            {
                case ShellThemeHelper.ShellTheme.Light:
                    Resources["FleetPageBrush"] = Solid("#FFF2F2F7");
                    Resources["FleetGroupBrush"] = Solid("#FFFFFFFF");
                    Resources["FleetRowDividerBrush"] = Solid("#FFC6C6C8");
                    Resources["FleetHeroUnlinkedBrush"] = Gradient("#FF007AFF", "#FFAF52DE");
                    Resources["FleetHeroLinkedBrush"] = Gradient("#FF248A3D", "#FF007AFF");
                    Resources["FleetDangerBrush"] = Solid("#FFD70015");
                    Resources["FleetSuccessBrush"] = Solid("#FF248A3D");
                    break;
                case ShellThemeHelper.ShellTheme.HighContrast:
                    Resources["FleetPageBrush"] = TryFindResource("ShellBrushBackground");
                    Resources["FleetGroupBrush"] = TryFindResource("ShellBrushFooter");
                    Resources["FleetRowDividerBrush"] = TryFindResource("ShellBrushDivider");
                    Resources["FleetHeroUnlinkedBrush"] = TryFindResource("ShellBrushAccent");
                    Resources["FleetHeroLinkedBrush"] = TryFindResource("ShellBrushTextPrimary");
                    Resources["FleetDangerBrush"] = TryFindResource("ShellBrushTextPrimary");
                    Resources["FleetSuccessBrush"] = TryFindResource("ShellBrushTextPrimary");
                    break;
                default:
                    Resources["FleetPageBrush"] = Solid("#FF1E1E1E");
                    Resources["FleetGroupBrush"] = Solid("#FF323232");
                    Resources["FleetRowDividerBrush"] = Solid("#FF434343");
                    Resources["FleetHeroUnlinkedBrush"] = Gradient("#FF0A84FF", "#FFBF5AF2");
                    Resources["FleetHeroLinkedBrush"] = Gradient("#FF30D158", "#FF0A84FF");
                    Resources["FleetDangerBrush"] = Solid("#FFFF453A");
                    Resources["FleetSuccessBrush"] = Solid("#FF30D158");
                    break;
            }
        }

        /// <summary>
        /// Freezing makes the brush immutable, so it can be shared cheaply. ConvertFromString
        /// throws on text it can't parse.
        /// </summary>
        private static SolidColorBrush Solid(string argb)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(argb));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Points (0,0) to (1,1) are relative to the filled bounds, so the gradient runs diagonally
        /// from the top-left to the bottom-right corner.
        /// </summary>
        private static LinearGradientBrush Gradient(string from, string to)
        {
            var brush = new LinearGradientBrush(
                (Color)ColorConverter.ConvertFromString(from),
                (Color)ColorConverter.ConvertFromString(to),
                new Point(0, 0),
                new Point(1, 1));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Runs before the first display to cap size. Example: with a work area 1040 high and an
        /// owner 600 high, availableHeight = min(1008, max(260, 568)) = 568, so MinHeight is 480
        /// and MaxHeight is 568. A 200-high owner gives max(260, 168) = 260 for both.
        /// </summary>
        private void Sheet_SourceInitialized(object? sender, EventArgs e)
        {
            var workArea = WorkArea();
            var availableHeight = workArea.Height - 32;
            if (Owner != null && Owner.ActualHeight > 0)
            {
                availableHeight = Math.Min(availableHeight, Math.Max(260, Owner.ActualHeight - 32));
            }
            // Keeps MaxHeight positive on a degenerate work area; Width uses the same floor.
            availableHeight = Math.Max(1, availableHeight);
            MinHeight = Math.Min(480, availableHeight);
            MaxHeight = availableHeight;
            Width = Math.Min(560, Math.Max(1, workArea.Width - 32));
        }

        private void Sheet_Loaded(object? sender, RoutedEventArgs e) => KeepSheetInWorkArea();

        private void Sheet_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // Before Loaded the window has no settled position or size, so Loaded does the first
            // clamp.
            if (IsLoaded)
            {
                KeepSheetInWorkArea();
            }
        }

        /// <summary>
        /// Falls back to the primary screen's work area when the helper can't resolve one.
        /// </summary>
        private Rect WorkArea()
            => DialogWindowFit.TryGetWorkArea(this, out var area) ? area : SystemParameters.WorkArea;

        private void KeepSheetInWorkArea()
        {
            var area = WorkArea();
            // Left and Top are NaN until the window is placed, and ActualWidth and ActualHeight
            // are zero before layout; either case skips clamping on that axis.
            if (double.IsFinite(Left) && ActualWidth > 0)
            {
                Left = LandscapeLayoutRules.ClampOrigin(Left, ActualWidth, area.Left, area.Width);
            }
            if (double.IsFinite(Top) && ActualHeight > 0)
            {
                Top = LandscapeLayoutRules.ClampOrigin(Top, ActualHeight, area.Top, area.Height);
            }
        }

        private void NavBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a single press starts a drag; the second press of a double-click is ignored.
            if (e.ClickCount == 1) DragMove();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Alt+F4 arrives as Key.System with F4 in SystemKey. It is handled here and closes the
            // window; every other key goes to the base handler.
            if (e.Key == Key.System && e.SystemKey == Key.F4)
            {
                e.Handled = true;
                Close();
                return;
            }
            base.OnKeyDown(e);
        }

        private void Refresh()
        {
            var linked = fleet.IsLinked;
            // A link that vanishes while no unlink is in progress counts as removed elsewhere and
            // replaces any success message.
            if (wasLinked && !linked && !unlinking)
            {
                error = RemovedMessage; success = null;
            }
            // Focus is captured before the panels swap visibility. When the focused panel
            // collapses, focus moves to the first control of the panel that replaces it.
            var pairPanelHadFocus = PairPanel.IsKeyboardFocusWithin;
            var linkedPanelHadFocus = LinkedPanel.IsKeyboardFocusWithin;
            wasLinked = linked;
            LinkedBadge.Visibility = linked ? Visibility.Visible : Visibility.Collapsed;
            UnlinkedBadge.Visibility = linked ? Visibility.Collapsed : Visibility.Visible;
            Summary.Text = linked
                ? "This PC reports its status to your fleet dashboard and accepts remote charge-limit commands."
                : "Pair this PC with your Sysanix Fleet dashboard at sysanix.org/fleet to monitor and control it remotely.";
            LinkedPanel.Visibility = linked ? Visibility.Visible : Visibility.Collapsed;
            PairPanel.Visibility = linked ? Visibility.Collapsed : Visibility.Visible;
            DeviceName.Text = fleet.LinkedName ?? "This PC";
            HostName.Text = "sysanix.org";
            if (linked && pairPanelHadFocus)
            {
                RefreshButton.Focus();
            }
            else if (!linked && linkedPanelHadFocus)
            {
                PairingCode.Focus();
            }

            // The label and spinner reflect only pairing operations. Refresh and unlink just
            // disable the buttons.
            var isPairing = working && pairing;
            PairLabel.Text = isPairing ? "Pairing…" : "Pair Device";
            SetPairingProgress(isPairing);
            PairingCode.IsEnabled = !working;
            // Pair needs a non-blank code. Whitespace alone hides the hint but keeps the button
            // disabled.
            PairButton.IsEnabled = !working && !string.IsNullOrWhiteSpace(PairingCode.Text);
            CodeHint.Visibility = PairingCode.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            RefreshButton.IsEnabled = UnlinkButton.IsEnabled = !working;
            // One error field feeds both panels. The current link state decides which panel shows
            // it, and on the pair panel the error replaces the help text.
            SuccessText.Text = linked ? (success ?? string.Empty) : string.Empty;
            SuccessText.Visibility = string.IsNullOrEmpty(SuccessText.Text) ? Visibility.Collapsed : Visibility.Visible;
            LinkedErrorText.Text = error ?? string.Empty;
            LinkedErrorText.Visibility = linked && error != null ? Visibility.Visible : Visibility.Collapsed;
            PairErrorText.Text = error ?? string.Empty;
            PairErrorText.Visibility = !linked && error != null ? Visibility.Visible : Visibility.Collapsed;
            PairHelpText.Visibility = !linked && error == null ? Visibility.Visible : Visibility.Collapsed;
            var status = fleet.Status;
            // The controller's status appears as a notice only while unlinked, with no error, and
            // when it differs from the default not-connected text.
            NoticeText.Text = !linked && error == null && status != "Fleet is not connected." ? status : string.Empty;
            NoticeText.Visibility = string.IsNullOrEmpty(NoticeText.Text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SetPairingProgress(bool on)
        {
            // Visibility is set on every call. Passing a null animation to BeginAnimation stops
            // any running rotation, and with animations disabled the spinner shows without
            // turning.
            PairSpinner.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (on == spinnerRunning) return;
            spinnerRunning = on;
            DoubleAnimation? animation = null;
            if (on && ShellThemeHelper.AnimationsEnabled)
            {
                animation = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                };
            }
            PairSpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, animation);
        }

        private async Task Perform(Func<Task> action, bool isPairing = false)
        {
            // A call made while another operation runs returns without doing anything or touching
            // messages.
            if (working) return;
            working = true;
            pairing = isPairing;
            error = null;
            success = null;
            // Shows the busy state before awaiting. Afterward, FleetException messages are shown
            // as they are, and any other failure gets a generic message.
            Refresh();
            try { await action(); }
            catch (FleetException ex) { error = ex.Message; }
            catch (Exception) { error = "The Fleet request could not be completed. Check your connection and try again."; }
            finally { working = false; pairing = false; unlinking = false; Refresh(); }
        }

        private void PairingCode_TextChanged(object sender, TextChangedEventArgs e) => Refresh();

        private async void Pair_Click(object sender, RoutedEventArgs e)
        {
            // Example: input that NormalizeToken accepts is sent as a token with a null
            // destination. Otherwise the text must parse as a link against the configured
            // endpoints, supplying both token and destination.
            var text = PairingCode.Text ?? string.Empty;
            // A normalized token is used as a manual Pairing Code; anything else must parse as a
            // pairing link. Never do both.
            var manualToken = FleetPairLink.NormalizeToken(text);
            var link = manualToken is null ? FleetPairLink.ParseManualPayload(text, FleetEndpoints.Configured) : null;
            // Rejected input never reaches Perform, so no busy state flashes.
            if (manualToken is null && link is null)
            {
                success = null;
                error = MalformedCodeMessage;
                Refresh();
                return;
            }
            await Perform(async () =>
            {
                await fleet.Pair(manualToken ?? link!.Token, link?.Destination);
                // Reached only if Pair completes without throwing, so a failed attempt keeps the
                // code for retry.
                PairingCode.Clear();
            }, isPairing: true);
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await Perform(async () =>
            {
                // A false result while still linked is an error. While unlinked, no message is
                // set, because the unlinked panel already explains the state.
                if (await fleet.RefreshNow()) success = "Status refresh sent.";
                else if (fleet.IsLinked) error = "Status could not be sent. Fleet may be unavailable or busy. Try again in a moment.";
            });
        }

        private async void Unlink_Click(object sender, RoutedEventArgs e)
            => await Perform(async () => { unlinking = true; await fleet.Unlink(); });

        private void Dashboard_Click(object sender, RoutedEventArgs e)
        {
            // Runs outside Perform, so a failure here sets error without clearing the busy flags
            // or the success message.
            try { FleetDashboardSession.OpenBrowser(new Uri("https://sysanix.org/fleet/")); }
            catch (Exception)
            {
                error = "Could not open the browser. Visit sysanix.org/fleet to continue.";
                Refresh();
            }
        }

        /// <summary>
        /// Closing triggers the Closed handler, which unsubscribes from both event sources.
        /// </summary>
        private void Done_Click(object sender, RoutedEventArgs e) => Close();
    }
}
