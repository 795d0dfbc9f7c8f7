/*
 * Runs the main page's charging-status card and its two compact status tiles. The card opens
 * Schedule when a scheduler resume binding can be captured for the running control engine, and
 * Charging history otherwise; a horizontal drag or Left/Right key switches between its subtitle
 * and top-up countdown slides. The power (or sound-alarm) tile and the connection tile can be
 * reordered by mouse drag, touch drag or Alt+arrow, and the order is saved as JSON per meter
 * address. A pointer gesture runs Begin, then Update on each move, then Complete or Cancel, and
 * these share the compactPressed, compactTouch, compactDragging and preview fields. Ten quick taps
 * on the control header open a diagnostics panel over the main window.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ZenbeTro.Engines;
namespace ZenbeTro.Pages
{    /// <summary>
     /// Interaction logic for MainPage.xaml
     /// </summary>
    public partial class MainPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Records which slide is wanted and reapplies the card's presentation. The fade-in runs
        /// only when the slide really changed and the slide timer is running. FillBehavior.Stop
        /// hands opacity back to its base value once the 250 ms fade ends.
        /// </summary>
        private void ShowChargingStatusSlide(bool showCountdown)
        {
            var changed = showingTopUpCountdown != showCountdown;
            showingTopUpCountdown = showCountdown;
            ApplyChargingStatusPresentation(chargingStatusMessage);
            if (!changed || chargingStatusSlideTimer?.IsEnabled != true
                || showingTopUpCountdown != showCountdown) return;
            var shown = showCountdown
                ? (UIElement)ChargingStatusCountdown : ChargingStatusSubtitle;
            shown.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1,
                TimeSpan.FromMilliseconds(250)) { FillBehavior = FillBehavior.Stop });
        }
        /// <summary>
        /// Yields the shortcut only when the control engine is running, a scheduler exists, no
        /// disconnect was intended and the charging scheduler setting is on.
        /// </summary>
        private SchedulerResumeBinding? CaptureChargingStatusAction()
        {
            var control = App.ControlEngine;
            var scheduler = App.SchedulerEngine;
            if (control?.IsRunning != true || scheduler == null || vars.intendedDisconnect
                || !vars.settings.ChargingSchedulerEnabled) return null;
            var binding = scheduler.CaptureResumeBinding(control);
            // A binding with device address 0 counts as no shortcut, so callers only need to test
            // for null.
            return binding.DeviceAddress == 0 ? null : binding;
        }
        /// <summary>Whether the card currently offers the schedule shortcut.</summary>
        private void RefreshChargingStatusAction()
        {
            // The card always stays focusable with a hand cursor, because it opens either Schedule
            // or Charging history. Only the arrow and the history button depend on whether a
            // schedule shortcut exists.
            var available = CaptureChargingStatusAction() != null;
            ChargingStatusScheduleArrow.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            ChargingStatusHistoryButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            ChargingStatusCard.Focusable = true;
            KeyboardNavigation.SetIsTabStop(ChargingStatusCard, true);
            ChargingStatusCard.Cursor = System.Windows.Input.Cursors.Hand;
            System.Windows.Automation.AutomationProperties.SetName(ChargingStatusCard,
                available ? "Charging status, open Schedule" : "Charging status, open Charging history");
        }

        /// <summary>
        /// Captures the shortcut at press time, so the release acts on what the card offered when
        /// it was pressed. A press counts as on the slides only if slides exist, client-area
        /// animation is on and the pointer is over them.
        /// </summary>
        private void ChargingStatusCard_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            chargingStatusPressed = true;
            chargingStatusPress = CaptureChargingStatusAction();
            chargingStatusPressPoint = e.GetPosition(CardsPanel);
            chargingStatusPressOnSlides = chargingStatusSlides.HasValue
                && SystemParameters.ClientAreaAnimation && ChargingStatusSlides.IsMouseOver;
        }

        /// <summary>
        /// Clears the press, so a release after leaving and re-entering the card is not taken as a
        /// tap.
        /// </summary>
        private void ChargingStatusCard_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            chargingStatusPress = null;
            chargingStatusPressed = false;
        }

        /// <summary>
        /// Decides between three outcomes: opening history when there is no shortcut, turning the
        /// slide after a horizontal swipe, and opening Schedule after a still tap.
        /// </summary>
        private async void ChargingStatusCard_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Press state is cleared before any return or await, so one press yields at most one
            // action.
            var pressedAction = chargingStatusPress;
            chargingStatusPress = null;
            var wasPressed = chargingStatusPressed;
            chargingStatusPressed = false;
            // Movement is measured in CardsPanel coordinates from the point stored on press. For
            // example, a press at (100,20) released at (60,22) gives (-40,2).
            var movement = e.GetPosition(CardsPanel) - chargingStatusPressPoint;
            if (pressedAction is not SchedulerResumeBinding action)
            {
                // No schedule shortcut on this card: a tap opens Charging history.
                if (wasPressed && Math.Abs(movement.X) < SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(movement.Y) < SystemParameters.MinimumVerticalDragDistance)
                {
                    e.Handled = true;
                    OpenChargeHistory();
                }
                return;
            }
            // A horizontal drag that began on the changing slides turns the slide.
            if (chargingStatusPressOnSlides && Math.Abs(movement.X) >= 32
                && Math.Abs(movement.X) > Math.Abs(movement.Y)
                && chargingStatusSlides is SchedulerResumeBinding shownSlides
                && action.Matches(shownSlides))
            {
                e.Handled = true;
                chargingStatusSlideTimer?.Stop();
                // A leftward swipe (negative X) shows the countdown and a rightward one shows the
                // subtitle. The timer is stopped first so it does not flip the slide straight
                // back.
                ShowChargingStatusSlide(movement.X < 0);
                return;
            }
            // A release that moved past the system drag distance but was not a slide turn does
            // nothing.
            if (Math.Abs(movement.X) >= SystemParameters.MinimumHorizontalDragDistance
                || Math.Abs(movement.Y) >= SystemParameters.MinimumVerticalDragDistance) return;
            e.Handled = true;
            await OpenScheduleFromChargingStatusAsync(action);
        }

        /// <summary>
        /// Left/Right turns the slides only while the slide timer runs, and Right shows the
        /// countdown. Otherwise Enter or Space acts like a tap, with the shortcut captured at key
        /// time.
        /// </summary>
        private async void ChargingStatusCard_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if ((e.Key == System.Windows.Input.Key.Left || e.Key == System.Windows.Input.Key.Right)
                && chargingStatusSlideTimer?.IsEnabled == true)
            {
                e.Handled = true;
                // Auto-repeat arrow presses are marked handled but ignored, so holding a key turns
                // the slide only once.
                if (e.IsRepeat) return;
                chargingStatusSlideTimer.Stop();
                ShowChargingStatusSlide(e.Key == System.Windows.Input.Key.Right);
                return;
            }
            if (e.IsRepeat || (e.Key != System.Windows.Input.Key.Enter && e.Key != System.Windows.Input.Key.Space))
                return;
            if (CaptureChargingStatusAction() is not SchedulerResumeBinding action)
            {
                // No schedule shortcut on this card: Enter or Space opens Charging history.
                e.Handled = true;
                OpenChargeHistory();
                return;
            }
            e.Handled = true;
            await OpenScheduleFromChargingStatusAsync(action);
        }

        private void ChargingStatusHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            OpenChargeHistory();
        }

        /// <summary>
        /// If the main window is not a MainWindow the call does nothing, and any exception is
        /// logged.
        /// </summary>
        private void OpenChargeHistory()
        {
            try { (System.Windows.Application.Current.MainWindow as MainWindow)?.OpenChargeHistory(); }
            catch (Exception ex) { ZenbeTro.Helpers.LoggingHelper.Log("Could not open Charging history: " + ex.Message, "MainPage"); }
        }

        /// <summary>
        /// Before navigating, checks that the page is still loaded and is the navigation content,
        /// and that the current binding has the same session as the one shown. Otherwise it returns
        /// quietly.
        /// </summary>
        private async System.Threading.Tasks.Task OpenScheduleFromChargingStatusAsync(
            SchedulerResumeBinding shown)
        {
            try
            {
                if (!IsLoaded || NavigationService?.Content != this
                    || CaptureChargingStatusAction() is not SchedulerResumeBinding current
                    || !shown.Session.SameAs(current.Session)) return;
                // Recheck a due top-up while Schedule opens.
                var scheduler = App.SchedulerEngine;
                // The due top-up recheck runs on the thread pool only for a shown binding with an
                // occurrence that is not skipped. It is awaited together with navigation, and an
                // exception from either reaches the log.
                var freshness = scheduler != null && shown.Occurrence != null && !shown.Skipped
                    ? Task.Run(() => scheduler.TryRecheckDueTopUp(shown))
                    : Task.CompletedTask;
                await Task.WhenAll(_pageManager.NavigateToPage("SchedulerWindow"), freshness);
            }
            catch (Exception ex) { ZenbeTro.Helpers.LoggingHelper.Log("Could not open Schedule from charging status: " + ex.Message, "MainPage"); }
        }
        /// <summary>
        /// One file per meter, named with the decimal meter address, in the settings directory.
        /// </summary>
        private string CompactOrderPath(ulong address) =>
            System.IO.Path.Combine(settingsManager.SettingsDirectory, $"compact-card-order-{address}.json");

        /// <summary>Reads and sanitizes the order the main page remembers for one meter.</summary>
        /// <remarks>Unknown tile IDs are removed, duplicates removed, missing tiles appended,
        /// and corrupt JSON falls back to the default order.</remarks>
        private void LoadCompactCardOrder()
        {
            // Any held gesture is cancelled first, because its indexes would refer to the old
            // order.
            CancelCompactCardGesture();
            compactCardProfile = ResolveMainChargeLimit().Item1.Target;
            // compactOrderProfile marks which meter the in-memory order belongs to, so later
            // gestures can detect a meter change and reload.
            compactOrderProfile = compactCardProfile;
            // Starts from the defaults, so a missing file, a JSON null or an IO, access or JSON
            // error leaves the default order in place.
            compactCardOrder = new System.Collections.Generic.List<string>(CompactCardDefaults);
            try
            {
                var path = CompactOrderPath(compactCardProfile.Address);
                if (System.IO.File.Exists(path))
                {
                    var saved = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<string>>(
                        System.IO.File.ReadAllText(path));
                    if (saved != null)
                    {
                        // Worked case with defaults power, connection, soundAlarm: saved
                        // [connection, bogus, connection] becomes [connection], then [connection,
                        // power, soundAlarm].
                        compactCardOrder = saved.Where(x => CompactCardDefaults.Contains(x)).Distinct().ToList();
                        compactCardOrder.AddRange(CompactCardDefaults.Where(x => !compactCardOrder.Contains(x)));
                    }
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException
                                       || ex is System.Text.Json.JsonException) { }
            ApplyCompactCardOrder();
        }

        /// <summary>
        /// The power slot shows the sound-alarm tile whenever its content is visible, and the power
        /// tile otherwise.
        /// </summary>
        private string ActiveCompactId => SoundAlarmTileContent.Visibility == Visibility.Visible ? "soundAlarm" : "power";

        private void ApplyCompactCardOrder()
        {
            if (PowerStatusCard == null || ConnectionStatusCard == null) return;
            // Only the relative order of connection and the visible power-slot ID matters. With
            // [power, connection, soundAlarm], power first when power shows, but connection first
            // when the sound alarm shows.
            var connectionFirst = compactCardOrder.IndexOf("connection") < compactCardOrder.IndexOf(ActiveCompactId);
            // During a drag preview the arrangement is flipped without changing the saved order.
            if (compactPreviewSwap) connectionFirst = !connectionFirst;
            var stacked = _compactTilesStacked == true;
            var first = connectionFirst ? ConnectionStatusCard : PowerStatusCard;
            var second = connectionFirst ? PowerStatusCard : ConnectionStatusCard;
            Grid.SetRow(first, 0); Grid.SetColumn(first, 0); first.Margin = new Thickness(0);
            // Stacked tiles put the second one in row 1 with a 10-unit top gap; otherwise it goes
            // to column 2 of row 0.
            Grid.SetRow(second, stacked ? 1 : 0); Grid.SetColumn(second, stacked ? 0 : 2);
            second.Margin = stacked ? new Thickness(0, 10, 0, 0) : new Thickness(0);
        }

        /// <summary>
        /// Mouse input is ignored while a touch gesture holds the tiles. Without mouse capture the
        /// gesture is cancelled, because moves outside the tile would not arrive.
        /// </summary>
        private void CompactTile_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (compactTouch != null || e.ChangedButton != System.Windows.Input.MouseButton.Left
                || sender is not Border tile) return;
            BeginCompactCardGesture(tile, e.GetPosition(CompactStatusRow));
            if (!tile.CaptureMouse()) CancelCompactCardGesture();
            e.Handled = true;
        }

        /// <summary>Presses a tile and remembers the other tile's bounds as the drop target.</summary>
        private void BeginCompactCardGesture(Border tile, Point point)
        {
            CancelCompactCardGesture();
            compactCardProfile = ResolveMainChargeLimit().Item1.Target;
            // Reloads when the meter changed since the order was last loaded, so indexes match
            // that meter's order.
            if (compactOrderProfile != compactCardProfile) LoadCompactCardOrder();
            compactPressed = tile;
            compactPressPoint = point;
            compactDraggedId = tile == ConnectionStatusCard ? "connection" : ActiveCompactId;
            // Remembers which content filled the power slot at press, so a change during the
            // gesture can be detected.
            compactHeldPowerSlot = ActiveCompactId;
            var other = tile == PowerStatusCard ? ConnectionStatusCard : PowerStatusCard;
            // The other tile's bounds are frozen at press, so preview relocation does not move the
            // drop target.
            compactDropBounds = new Rect((Point)VisualTreeHelper.GetOffset(other), other.RenderSize);
            compactDragging = false;
        }

        private void CompactTile_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (compactTouch != null || compactPressed == null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
                return;
            UpdateCompactCardGesture(e.GetPosition(CompactStatusRow), false);
            e.Handled = true;
        }

        /// <summary>
        /// Touch uses straight-line distance: movement (3,4) has length 5 against
        /// CompactTouchDragDistance. Mouse uses each axis against the system drag thresholds.
        /// </summary>
        private bool CompactCardGestureMoved(Point point, bool touch)
        {
            var movement = point - compactPressPoint;
            return touch
                ? movement.Length >= CompactTouchDragDistance
                : Math.Abs(movement.X) >= SystemParameters.MinimumHorizontalDragDistance
                  || Math.Abs(movement.Y) >= SystemParameters.MinimumVerticalDragDistance;
        }

        private void UpdateCompactCardGesture(Point point, bool touch)
        {
            if (compactHeldPowerSlot != ActiveCompactId)
            {
                // The power slot changed while the gesture is held: do not commit against
                // fresh geometry.
                CancelCompactCardGesture();
                return;
            }
            // Once a drag starts it stays a drag until the gesture ends, even if the pointer
            // returns to the start.
            if (CompactCardGestureMoved(point, touch)) compactDragging = true;
            // The swap preview turns on while the pointer is inside the drop bounds and off once
            // it leaves.
            if (compactDragging) PreviewCompactCardSwap(compactDropBounds.Contains(point));
        }

        private void CompactTile_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (compactTouch != null || compactPressed == null || e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
            e.Handled = true;
            CompleteCompactCardGesture(e.GetPosition(CompactStatusRow), false);
        }

        /// <summary>
        /// State is copied first because the cancel and reload calls below clear the fields.
        /// </summary>
        private void CompleteCompactCardGesture(Point point, bool touch)
        {
            var pressed = compactPressed;
            var draggedId = compactDraggedId;
            var heldProfile = compactCardProfile;
            // Movement is rechecked at release, so a drag with no intermediate move event still
            // counts.
            var movedDuringGesture = compactDragging || CompactCardGestureMoved(point, touch);
            // If the meter changed during the gesture, reloading that meter's order also cancels
            // the gesture, and nothing is committed.
            if (heldProfile != ResolveMainChargeLimit().Item1.Target) { LoadCompactCardOrder(); return; }
            if (compactHeldPowerSlot != ActiveCompactId) { CancelCompactCardGesture(); return; }
            if (!movedDuringGesture)
            {
                // A release still over the pressed tile is a tap of that tile.
                var pressedBounds = new Rect((Point)VisualTreeHelper.GetOffset(pressed), pressed.RenderSize);
                CancelCompactCardGesture();
                // A still release outside the pressed tile does nothing.
                if (!pressedBounds.Contains(point)) return;
                if (pressed == PowerStatusCard) OpenPowerOrSoundAlarm(); else OpenConnectionSettings();
                return;
            }
            // The drop is tested against the bounds remembered at press time.
            if (!compactDropBounds.Contains(point)) { CancelCompactCardGesture(); return; }
            // The target is the other tile's ID, taken from the power slot as it was at press
            // time.
            var targetId = pressed == PowerStatusCard ? "connection" : compactHeldPowerSlot;
            var from = compactCardOrder.IndexOf(draggedId);
            var to = compactCardOrder.IndexOf(targetId);
            if (from < 0 || to < 0 || from == to) { CancelCompactCardGesture(); return; }
            CommitCompactCardMove(draggedId, from, to, heldProfile);
        }

        /// <summary>
        /// Marked handled at once. A second touch, or a touch during a mouse gesture, is ignored.
        /// </summary>
        private void CompactTile_TouchDown(object sender, System.Windows.Input.TouchEventArgs e)
        {
            e.Handled = true;
            if (compactPressed != null || sender is not Border tile) return;
            BeginCompactCardGesture(tile, e.GetTouchPoint(CompactStatusRow).Position);
            compactTouch = e.TouchDevice;
            // Capturing the touch to the tile keeps its moves and release arriving after it leaves
            // the tile.
            if (!compactTouch.Capture(tile)) CancelCompactCardGesture();
        }

        /// <summary>
        /// Only the device that began the gesture drives it, and other touches are swallowed.
        /// </summary>
        private void CompactTile_TouchMove(object sender, System.Windows.Input.TouchEventArgs e)
        {
            e.Handled = true;
            if (e.TouchDevice == compactTouch) UpdateCompactCardGesture(e.GetTouchPoint(CompactStatusRow).Position, true);
        }

        private void CompactTile_TouchUp(object sender, System.Windows.Input.TouchEventArgs e)
        {
            e.Handled = true;
            if (e.TouchDevice == compactTouch) CompleteCompactCardGesture(e.GetTouchPoint(CompactStatusRow).Position, true);
        }

        private void CompactTile_LostTouchCapture(object sender, System.Windows.Input.TouchEventArgs e)
        {
            // A gesture whose touch capture moved elsewhere drops its preview and state.
            if (e.TouchDevice == compactTouch && e.TouchDevice.Captured != compactPressed)
                CancelCompactCardGesture();
        }

        /// <summary>Moves a power-slot tile one step with Alt and an arrow key.</summary>
        private bool TryMoveCompactCardFromKey(Border tile, System.Windows.Input.KeyEventArgs e)
        {
            // Alt must be the only modifier, and keys do nothing while a pointer gesture is held.
            if (compactPressed != null || e.IsRepeat
                || System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.Alt) return false;
            // With Alt down, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
            int delta;
            if (key == System.Windows.Input.Key.Left || key == System.Windows.Input.Key.Up) delta = -1;
            else if (key == System.Windows.Input.Key.Right || key == System.Windows.Input.Key.Down) delta = 1;
            else return false;
            var profile = ResolveMainChargeLimit().Item1.Target;
            if (compactOrderProfile != profile) LoadCompactCardOrder();
            var draggedId = tile == ConnectionStatusCard ? "connection" : ActiveCompactId;
            var swapId = tile == ConnectionStatusCard ? ActiveCompactId : "connection";
            var from = compactCardOrder.IndexOf(draggedId);
            var to = compactCardOrder.IndexOf(swapId);
            // A move is allowed only toward the partner tile. With [connection, power] and power
            // focused, Alt+Left gives from 1, to 0, sign -1, so it commits, while Alt+Right is
            // refused.
            if (from < 0 || to < 0 || Math.Sign(to - from) != delta) return false;
            CommitCompactCardMove(draggedId, from, to, profile);
            // Focus is restored to the moved tile after the relayout.
            tile.Focus();
            e.Handled = true;
            return true;
        }

        private void CommitCompactCardMove(string draggedId, int from, int to,
            ZenbeTro.Settings.LocalProfileTarget heldProfile)
        {
            // Animates the tiles into the swapped arrangement first, or does nothing if the
            // preview already shows it. With [connection, power], RemoveAt(1) then Insert(0,
            // power) gives [power, connection]. Setting the flag to false directly leaves the
            // swapped layout in place, and the cancel below finds no preview to undo.
            PreviewCompactCardSwap(true);
            compactCardOrder.RemoveAt(from);
            compactCardOrder.Insert(to, draggedId);
            compactPreviewSwap = false;
            CancelCompactCardGesture();
            ApplyCompactCardOrder();
            // Save to the meter this arrangement was shown for — never the one that appeared
            // while the gesture was held.
            try
            {
                var path = CompactOrderPath(heldProfile.Address);
                // The directory is created in case the settings folder does not exist yet.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                // The JSON is written to a .tmp file, then moved over the target with overwrite,
                // so the file is replaced whole. IO and access errors are ignored, and the new
                // order still applies on screen.
                var temp = path + ".tmp";
                System.IO.File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(compactCardOrder));
                System.IO.File.Move(temp, path, true);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Returns early when the state is unchanged, so repeated move events do not restart the
        /// animation.
        /// </summary>
        private void PreviewCompactCardSwap(bool swap)
        {
            if (compactPreviewSwap == swap) return;
            compactPreviewSwap = swap;
            // With client-area animation off, high contrast on or the page not loaded, the tiles
            // just jump.
            if (!SystemParameters.ClientAreaAnimation || SystemParameters.HighContrast || !IsLoaded)
            {
                ApplyCompactCardOrder();
                return;
            }
            // Relocation, not swapping: translate from the old visual offset to the new one while
            // the layout already holds the target positions.
            var powerOffset = CompactTileVisualOffset(PowerStatusCard, CompactPowerMotion);
            var connectionOffset = CompactTileVisualOffset(ConnectionStatusCard, CompactConnectionMotion);
            ApplyCompactCardOrder();
            // Forcing layout makes GetOffset return the new slots. Each tile is then translated by
            // old minus new and eased back to zero.
            CompactStatusRow.UpdateLayout();
            AnimateCompactTile(CompactPowerMotion, powerOffset - VisualTreeHelper.GetOffset(PowerStatusCard));
            AnimateCompactTile(CompactConnectionMotion, connectionOffset - VisualTreeHelper.GetOffset(ConnectionStatusCard));
        }

        private static Vector CompactTileVisualOffset(Border tile, TranslateTransform motion) =>
            VisualTreeHelper.GetOffset(tile) + new Vector(motion.X, motion.Y);

        /// <summary>
        /// Both axes animate to zero over 180 ms with a quadratic ease-out.
        /// </summary>
        private static void AnimateCompactTile(TranslateTransform motion, Vector offset)
        {
            var duration = TimeSpan.FromMilliseconds(180);
            var ease = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            // FillBehavior.Stop so the settled transform is no longer an active animation
            // masking later layout changes.
            motion.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(offset.X, 0, duration) { EasingFunction = ease, FillBehavior = FillBehavior.Stop });
            motion.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(offset.Y, 0, duration) { EasingFunction = ease, FillBehavior = FillBehavior.Stop });
        }

        /// <summary>
        /// The pressed tile and touch device are kept before the fields are cleared. Because
        /// compactPressed is already null, the capture-lost handlers fired by releasing capture do
        /// not cancel again.
        /// </summary>
        private void CancelCompactCardGesture()
        {
            var pressed = compactPressed;
            var touch = compactTouch;
            compactPressed = null;
            compactDragging = false;
            compactDraggedId = null;
            compactHeldPowerSlot = null;
            compactTouch = null;
            // Undoes any preview, animating the tiles back when animation is allowed.
            PreviewCompactCardSwap(false);
            // Touch capture is released only if it still sits on the pressed tile.
            if (touch != null && touch.Captured == pressed) touch.Capture(null);
            if (pressed?.IsMouseCaptured == true) pressed.ReleaseMouseCapture();
        }

        private void CompactTile_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Cancel only a mouse gesture whose pressed tile lost capture to something else.
            if (compactTouch == null && e.OriginalSource == compactPressed
                   && System.Windows.Input.Mouse.Captured != compactPressed)
                CancelCompactCardGesture();
        }

        /// <summary>
        /// The press point is cleared on mouse leave, so only a press and release inside the header
        /// count as a tap.
        /// </summary>
        private void ControlHeader_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            controlHeaderPress = e.GetPosition(ControlHeader);
        }

        private void ControlHeader_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            controlHeaderPress = null;
        }

        /// <summary>
        /// A release within the system drag distance counts as a tap. The tenth tap, with no gap
        /// over 10 seconds between taps, opens the diagnostics panel.
        /// </summary>
        private void ControlHeader_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (controlHeaderPress is not Point press) return;
            controlHeaderPress = null;
            var movement = e.GetPosition(ControlHeader) - press;
            if (Math.Abs(movement.X) >= SystemParameters.MinimumHorizontalDragDistance
                || Math.Abs(movement.Y) >= SystemParameters.MinimumVerticalDragDistance)
                return;
            var window = Window.GetWindow(this) as MainWindow;
            // Taps are ignored while the page is unloaded or a shell cover is already shown.
            if (!IsLoaded || window == null || window.IsShellCoverPresented) return;
            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            if (System.Diagnostics.Stopwatch.GetElapsedTime(lastHeaderTap, now) > TimeSpan.FromSeconds(10))
                controlHeaderTaps = 0;
            lastHeaderTap = now;
            // Taps 1 to 9 only count. The tenth resets the count and goes on.
            if (++controlHeaderTaps < 10) return;
            controlHeaderTaps = 0;
            // The panel reads through ReadControlDiagnosticsAsync. Its Dismissed event closes it
            // through the method below, which also unsubscribes.
            controlDebugPanel = new ZenbeTro.Dialogs.ControlEngineDebugView(ReadControlDiagnosticsAsync);
            controlDebugPanel.Dismissed += CloseControlEngineDebugPanel;
            controlDebugShell = window;
            window.PresentShellCover(controlDebugPanel);
        }

        /// <summary>
        /// The fields are cleared before dismissing, so a repeat call returns early and dismisses
        /// only once.
        /// </summary>
        private void CloseControlEngineDebugPanel()
        {
            controlHeaderTaps = 0;
            controlHeaderPress = null;
            if (controlDebugPanel is not { } panel) return;
            controlDebugPanel = null;
            panel.Dismissed -= CloseControlEngineDebugPanel;
            if (controlDebugShell is not { } window) return;
            controlDebugShell = null;
            window.DismissShellCover(panel);
        }

        /// <summary>
        /// Returns null when the engines change during the read, or when a connected link's address
        /// or generation no longer matches, so the panel never mixes readings from two links.
        /// </summary>
        private async System.Threading.Tasks.Task<ZenbeTro.Dialogs.ControlEngineDebugView.Reading> ReadControlDiagnosticsAsync()
        {
            var connection = App.BluetoothEngine;
            var reconnecting = connection != null && await connection.IsSilentReconnectRunning();
            // The engine may have been replaced during the await, and then the result is dropped.
            if (connection != App.BluetoothEngine) return null;
            var control = App.ControlEngine;
            var connected = connection?.IsConnected == true;
            var link = connection?.currentDeviceAddress ?? 0;
            var generation = connection?.ConnectionGeneration ?? 0;
            var state = connected ? control?.CaptureDiagnosticState(connection) : null;
            var commands = connected ? connection.GetDiagnosticCommands() : null;
            var sample = connection?.GetCurrentPowerReading();
            // Volts and amps are null when no power reading exists.
            var voltAmps = sample == null ? default((double Volts, double Amps)?) : (sample.Volts, sample.Amps);
            if (control != App.ControlEngine || connection != App.BluetoothEngine || connected && !connection.IsCurrentLink(link, generation)) return null;
            return new ZenbeTro.Dialogs.ControlEngineDebugView.Reading(
                control?.IsRunning == true,
                control != null && IsLoaded && IsVisible,
                reconnecting,
                connected,
                _liveEditLimit.HasValue,
                state,
                commands,
                voltAmps);
        }

        /// <summary>The hardware-limiter link that is live right now, if any.</summary>
        private static HardwareWarningLink? CurrentHardwareWarningLink()
        {
            // Gives a link only while the control engine runs, the hardware limiter report is true
            // and Bluetooth is connected with a nonzero address. The link carries that address and
            // the connection generation of that moment.
            var control = App.ControlEngine;
            var bluetooth = App.BluetoothEngine;
            return control?.IsRunning == true && control.HardwareLimiterActiveReport == true
                   && bluetooth?.IsConnected == true && bluetooth.currentDeviceAddress != 0
                ? new HardwareWarningLink(control, bluetooth, bluetooth.currentDeviceAddress,
                    bluetooth.ConnectionGeneration)
                : null;
        }
    }
}
