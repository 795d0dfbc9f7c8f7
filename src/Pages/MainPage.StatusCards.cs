/*
 * Drives the status cards on the main page: a hardware-mode warning, the Manual Switch card, the
 * CarPlay / Data pass-through card and the scheduler notice with its pulse animation. It also
 * reloads control cards when the local profile identity changes. Most cards follow one pattern: a
 * Refresh method captures engine state, paints the card, and stores the captured binding in a Tag
 * or field. The click handler then hands that stored binding back to the engine instead of
 * re-reading state, so a tap acts only on what was painted. Engine events are posted through
 * Dispatcher.BeginInvoke and rechecked against IsLoaded before controls are touched.
 */
using ZenbeTro.Engines;
using ZenbeTro.Engines.ManualSwitch;
using ZenbeTro.Engines.Passthrough;
using ZenbeTro.Dialogs;
using ZenbeTro.Helpers;
using ZenbeTro.Settings;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ZenbeTro.Pages
{
    public partial class MainPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Shows the warning only when a link is current and differs from the one last dismissed,
        /// so a different link value brings the card back. The Tag carries the link that was
        /// painted, and it is cleared while the card is hidden so a click then reaches no
        /// dismissal.
        /// </summary>
        private void RefreshHardwareWarningCard()
        {
            HardwareWarningLink? shown = CurrentHardwareWarningLink();
            bool visible = shown is not null && shown != hardwareWarningDismissedOn;
            HardwareModeWarningDismissButton.Tag = visible ? shown : null;
            hardwareModeWarning.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void HardwareModeWarningDismissButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a button whose Tag holds a link gets through; a null Tag from a hidden card
            // matches nothing.
            if (sender is Button { Tag: HardwareWarningLink shown })
            {
                DismissHardwareWarning(shown);
            }
        }

        private void DismissHardwareWarning(HardwareWarningLink shown)
        {
            // Records the dismissal only if the painted link is still current; if it changed
            // between paint and click, the newer warning stays visible and the refresh repaints
            // it.
            if (CurrentHardwareWarningLink() == shown)
            {
                hardwareWarningDismissedOn = shown;
            }

            RefreshHardwareWarningCard();
        }

        private void SubscribeHardwareWarning(BluetoothEngine? ble)
        {
            // Detaching first means a second call, or a switch to another engine, never leaves two
            // sets of handlers attached; passing null only detaches.
            UnsubscribeHardwareWarning();
            if (ble is null)
            {
                return;
            }

            ble.HardwareModeDataReceived += OnBluetoothHardwareWarningDataReceived;
            ble.DeviceConnectionChanged += OnHardwareWarningConnectionChanged;
            // Kept so UnsubscribeHardwareWarning removes the handlers from the same instance they
            // were added to.
            hardwareWarningBluetooth = ble;
        }

        private void UnsubscribeHardwareWarning()
        {
            if (hardwareWarningBluetooth is null)
            {
                return;
            }

            hardwareWarningBluetooth.HardwareModeDataReceived -=
                OnBluetoothHardwareWarningDataReceived;
            hardwareWarningBluetooth.DeviceConnectionChanged -=
                OnHardwareWarningConnectionChanged;
            hardwareWarningBluetooth = null;
        }

        private void OnBluetoothHardwareWarningDataReceived(string command, string data)
        {
            // Only the "AUTO" command affects this card and the charge limit buttons; other
            // commands return before anything is queued.
            if (command != "AUTO")
            {
                return;
            }

            // The handler may run off the UI thread, so the work is queued on the dispatcher, and
            // the IsLoaded check drops it if the page unloaded while it waited.
            Dispatcher.BeginInvoke(() =>
            {
                if (!IsLoaded)
                {
                    return;
                }

                RefreshHardwareWarningCard();
                UpdateChargeLimitButtons();
            });
        }

        private Task OnHardwareWarningConnectionChanged(bool connected)
        {
            // The refresh is queued, not awaited, so the returned task is already complete and the
            // event raiser does not wait on UI work.
            Dispatcher.BeginInvoke(() =>
            {
                if (IsLoaded)
                {
                    RefreshHardwareWarningCard();
                }
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Bundles the current charge-limit commit, the Manual Switch binding and the limit value
        /// at capture time. Returns null unless the commit is current, the mode is enabled, and the
        /// Manual Switch binding points at the same address and link generation as the charge-limit
        /// target, so both refer to one device session.
        /// </summary>
        private ManualLimitPromptCapture? CaptureManualLimitPrompt()
        {
            if (ConnectedChargeLimitCommit.Capture() is not { } captured ||
                !ConnectedChargeLimitCommit.IsCurrent(captured, false))
            {
                return null;
            }
            ManualSwitchBinding manual = captured.Engine.CaptureManualSwitch(out ManualSwitchSnapshot state);
            if (!state.ModeEnabled ||
                manual.Address != captured.Target.Address ||
                manual.Link != captured.Target.LinkGeneration)
            {
                return null;
            }
            return new ManualLimitPromptCapture(captured, manual,
                captured.Settings.ChargeLimit);
        }

        private bool ManualLimitSessionCurrent(ManualLimitPromptCapture captured)
        {
            // Rechecks a capture before acting. The commit must still be current and the stored
            // limit must equal the captured one; if the limit moved from 80 to 85 in between, the
            // capture is stale. The Manual Switch binding must also still be equal and enabled.
            if (!ConnectedChargeLimitCommit.IsCurrent(captured.Limit, false) ||
                captured.Limit.Settings.ChargeLimit != captured.ExpectedLimit)
            {
                return false;
            }
            ManualSwitchBinding manual = captured.Limit.Engine.CaptureManualSwitch(out ManualSwitchSnapshot state);
            return state.ModeEnabled && manual.Equals(captured.Manual);
        }

        /// <summary>
        /// Same session check with the page-loaded condition added for UI work.
        /// </summary>
        private bool ManualLimitPromptCurrent(ManualLimitPromptCapture captured) =>
            IsLoaded && ManualLimitSessionCurrent(captured);

        private void QueueManualLimitPrompt(ManualLimitPromptCapture captured)
        {
            // At most one prompt is queued at a time; a second request returns here until the
            // pending flag is cleared.
            if (manualLimitPromptPending || !ManualLimitPromptCurrent(captured))
            {
                return;
            }
            manualLimitPromptPending = true;
            // The queued callback receives this epoch so it can be compared with
            // manualLimitPromptEpoch, which CancelManualLimitPrompt advances.
            int epoch = ++manualLimitPromptEpoch;
            Dispatcher.BeginInvoke(
                DispatcherPriority.Normal,
                () => ShowManualLimitPromptAsync(epoch, captured));
        }

        private void CancelManualLimitPrompt()
        {
            // Advancing the epoch leaves any queued show with an older number, clearing the flag
            // allows a new prompt, and the window field is emptied before the visible prompt is
            // closed.
            manualLimitPromptEpoch++;
            manualLimitPromptPending = false;
            Window? prompt = manualLimitPromptWindow;
            manualLimitPromptWindow = null;
            if (prompt is not null && prompt.IsVisible)
            {
                prompt.Close();
            }
        }

        /// <summary>
        /// Only builds the confirmation window; showing it and acting on the answer is left to the
        /// caller.
        /// </summary>
        private static Window CreateManualLimitPrompt(Window owner) => DesktopWarningDialog.Create(owner,
            "Disable Manual Switch?",
            "Moving the charge slider will disable Manual Switch mode and resume normal charge limiting.",
            "Disable");

        // Each render binds the on/off buttons to the captured Manual Switch
        // state, so a tap on a stale render cannot act on another binding.
        private void RefreshManualSwitchCard()
        {
            ControlEngine? engine = App.ControlEngine;
            bool visible = ManualSwitchRules.CardVisible(engine?.IsRunning ?? false);
            manualSwitch.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // When hidden, the rendered binding and both Tags are reset so a later tap or header
            // open sees no binding and repaints instead of acting.
            if (!visible)
            {
                renderedManualSwitch = default;
                ManualSwitchOnButton.Tag = null;
                ManualSwitchOffButton.Tag = null;
                ManualSwitchMessageText.Visibility = Visibility.Collapsed;
                return;
            }

            // Binding and snapshot come from one capture, so the painted state and the binding
            // given to the buttons match.
            ManualSwitchBinding captured = engine!.CaptureManualSwitch(out ManualSwitchSnapshot state);
            renderedManualSwitch = captured;
            PaintManualSwitchState(state.ModeEnabled, state.PowerOn, state.PowerKnown);
            UpdateChargeLimitButtons();
            // Both buttons get the same binding that renderedManualSwitch holds, and that binding
            // travels with the tap to RequestManualPowerAsync.
            ManualSwitchOnButton.Tag = captured;
            ManualSwitchOffButton.Tag = captured;
        }

        private void PaintManualSwitchState(bool enabled, bool powerOn, bool powerKnown)
        {
            ManualSwitchStatusText.Text =
                ManualSwitchRules.StatusText(enabled, powerOn, powerKnown);
            // The power row appears only while the mode is enabled.
            ManualSwitchPowerRow.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            // Yellow tint while Manual Switch is armed.
            manualSwitch.SetResourceReference(Border.BackgroundProperty, enabled
                ? "ShellControlTintYellow"
                : "ShellControlTintGray");
            // The lit bulb needs all three conditions; with an unknown power state the unlit bulb
            // shows even if powerOn is true.
            bool bulbOn = enabled && powerKnown && powerOn;
            ManualSwitchBulb.Visibility = bulbOn ? Visibility.Collapsed : Visibility.Visible;
            ManualSwitchLitBulb.Visibility = bulbOn ? Visibility.Visible : Visibility.Collapsed;
            // Colored pills only for a known power state outside high contrast.
            bool colorPills = enabled && powerKnown && !SystemParameters.HighContrast;
            ManualSwitchStateBadge.Padding = colorPills
                ? new Thickness(8, 3, 8, 3)
                : new Thickness(0);
            if (colorPills)
            {
                ManualSwitchStateBadge.SetResourceReference(Border.BackgroundProperty,
                    bulbOn
                        ? "MacBrushSuccess"
                        : "MacBrushDanger");
                ManualSwitchStatusText.Foreground = Brushes.White;
            }
            else
            {
                // ClearValue drops the local values so the style and theme values apply again.
                ManualSwitchStateBadge.ClearValue(Border.BackgroundProperty);
                ManualSwitchStatusText.ClearValue(TextBlock.ForegroundProperty);
            }
            PaintManualSwitchButton(
                ManualSwitchOnButton,
                colorPills && powerOn,
                "MacBrushSuccess");
            PaintManualSwitchButton(
                ManualSwitchOffButton,
                colorPills && !powerOn,
                "MacBrushDanger");
        }

        /// <summary>
        /// An active button gets the accent through a resource reference, which follows theme
        /// changes, plus white text; an inactive one has both local values cleared.
        /// </summary>
        private static void PaintManualSwitchButton(
            Button button,
            bool active,
            string accent)
        {
            if (active)
            {
                button.SetResourceReference(Control.BackgroundProperty, accent);
                button.Foreground = Brushes.White;
                return;
            }

            button.ClearValue(Control.BackgroundProperty);
            button.ClearValue(Control.ForegroundProperty);
        }

        /// <summary>
        /// The bulb icon itself opens the Manual Switch window.
        /// </summary>
        private void OnManualSwitchHeader_Clicked(object sender, RoutedEventArgs e)
        {
            OpenManualSwitch();
        }

        private void ManualSwitchHeaderButton_KeyDown(object sender, KeyEventArgs e)
        {
            // Reacts only to an unhandled Enter; marking it handled keeps it from being processed
            // again higher up.
            if (e.Key != Key.Enter || e.Handled)
            {
                return;
            }

            e.Handled = true;
            OpenManualSwitch();
        }

        private void OpenManualSwitch()
        {
            ControlEngine? engine = App.ControlEngine;
            // With no running engine the card is repainted, and the visibility rule then decides
            // whether it shows, so no dialog opens.
            if (engine?.IsRunning != true)
            {
                RefreshManualSwitchCard();
                return;
            }

            // A stale card (other engine or address) is repainted, not opened.
            if (renderedManualSwitch.Engine != engine ||
                renderedManualSwitch.Address != engine.ManualSwitchState().Address)
            {
                RefreshManualSwitchCard();
                ShowManualSwitchMessage(new(
                    false,
                    "This Manual Switch state is out of date. Nothing was sent. Reopen Manual Switch and try again."));
                return;
            }

            // The dialog is modal; once it closes the card is repainted because the dialog may
            // have changed Manual Switch state.
            ManualSwitchDialog dialog = new(engine)
            {
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();
            RefreshManualSwitchCard();
        }

        private async void ManualSwitchPower_Click(object sender, RoutedEventArgs e)
        {
            // Single-flight: only one power command at a time.
            if (manualPowerInFlight)
            {
                // A second tap is answered with a message rather than ignored silently.
                ShowManualSwitchMessage(new(
                    false,
                    "A USB power command is already in progress. Wait for its result."));
                return;
            }

            ControlEngine? engine = App.ControlEngine;
            if (engine is null ||
                sender is not Button button ||
                button.Tag is not ManualSwitchBinding captured)
            {
                // The card was rebuilt between paint and tap; repaint it.
                RefreshManualSwitchCard();
                return;
            }

            // The requested state comes from which button was tapped, and the target is the
            // binding painted on it, not the engine's current state.
            bool requestedPowerOn = button == ManualSwitchOnButton;
            // The flag is set before the await and cleared in finally, so a throwing request still
            // frees the next tap and repaints the card before the exception leaves this async void
            // handler.
            manualPowerInFlight = true;
            try
            {
                ShowManualSwitchMessage(
                    await engine.RequestManualPowerAsync(captured, requestedPowerOn));
            }
            finally
            {
                manualPowerInFlight = false;
                RefreshManualSwitchCard();
            }
        }

        private void ShowManualSwitchMessage(ManualSwitchOutcome outcome)
        {
            // A null or empty message hides the text line.
            ManualSwitchMessageText.Text = outcome.Message;
            ManualSwitchMessageText.Visibility = string.IsNullOrEmpty(outcome.Message)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        // ---- CarPlay / Data pass-through card ----
        private void RefreshPassthroughCard()
        {
            // Binding and snapshot are captured together; the view combines the snapshot with the
            // result of the last tap.
            PassthroughCardBinding captured = CapturePassthroughCard(out PassthroughCardSnapshot snapshot);
            PassthroughCardView view = PassthroughCardRules.Build(snapshot, passthroughLastChange);

            // The binding is stored only when the view allows toggling, and PassthroughCard_Click
            // returns on a null binding, so a card that cannot toggle never commits.
            passthroughBinding = view.CanToggle ? captured : null;
            carPlayMode.Visibility = view.Visible ? Visibility.Visible : Visibility.Collapsed;
            if (!view.Visible)
            {
                return;
            }

            // Picks the card tint and the accent brush keys; any tone other than On or Warning
            // falls back to gray.
            var (background, accent) = view.Tone switch
            {
                PassthroughCardTone.On => (
                    "ShellControlTintGreen", "MacBrushSuccess"),
                PassthroughCardTone.Warning => (
                    "ShellControlTintOrange", "MacBrushWarning"),
                _ => (
                    "ShellControlTintGray", "MacBrushTextTertiary"),
            };
            carPlayMode.SetResourceReference(Border.BackgroundProperty, background);
            // FindResource reads the brush once at paint time, so these two fills change with the
            // theme only on the next refresh, unlike the background resource reference.
            PassthroughGlyph.Fill = (Brush)FindResource(accent);
            PassthroughStatusPill.Background = (Brush)FindResource(accent);
            PassthroughStatusText.Text = view.Label;
            PassthroughSubtitleText.Text = view.Subtitle;
            carPlayMode.IsEnabled = view.CanToggle;
            // The screen reader name joins the accessible name and the label, for example "<name>,
            // <label>".
            AutomationProperties.SetName(carPlayMode, view.AccessibleName + ", " + view.Label);
        }

        private static PassthroughCardBinding CapturePassthroughCard(out PassthroughCardSnapshot snapshot)
        {
            ControlEngine? engine = App.ControlEngine;
            // Without an engine, default binding and snapshot are returned; the view rules decide
            // what a default snapshot shows.
            if (engine is null)
            {
                snapshot = default;
                return default;
            }
            return engine.CapturePassthroughCard(out snapshot);
        }

        // Single-flight: one pass-through change at a time.
        private async void PassthroughCard_Click(object sender, RoutedEventArgs e)
        {
            // A tap during a running change is ignored without a message.
            if (passthroughChangeInFlight)
            {
                return;
            }
            ControlEngine? engine = App.ControlEngine;
            if (engine is null || passthroughBinding is not { } captured)
            {
                return;
            }

            passthroughChangeInFlight = true;
            try
            {
                // The result is kept so the refresh in finally and later refreshes can show it.
                passthroughLastChange = await engine.CommitPassthroughCardTapAsync(captured);
            }
            catch (Exception exception)
            {
                // A failure is recorded as NotApplied and logged instead of being rethrown, so it
                // does not escape the async void handler.
                passthroughLastChange = PassthroughChangeResult.NotApplied;
                LoggingHelper.Log(
                    $"CarPlay / Data passthrough change failed: {exception.Message}",
                    nameof(MainPage));
            }
            finally
            {
                passthroughChangeInFlight = false;
                // Runs after success or failure, so the flag is always cleared and the card
                // repainted from fresh state.
                RefreshPassthroughCard();
            }
        }

        // Re-reads the local profile when its identity changes or the raw
        // Bluetooth link changes.
        private void AttachLocalProfileIdentity()
        {
            // Removing before adding keeps exactly one subscription when attach runs more than
            // once.
            LocalProfileIdentityNotifier.IdentityChanged -= OnLocalProfileIdentityChanged;
            LocalProfileIdentityNotifier.IdentityChanged += OnLocalProfileIdentityChanged;
            // The engine comes from the hosting MainWindow and is null if the page is not in one,
            // in which case only the notifier is hooked.
            _identityBluetoothEngine = (Window.GetWindow(this) as MainWindow)?.GetBluetoothEngine();
            if (_identityBluetoothEngine is not null)
            {
                // Same remove-then-add pairing as above, for the raw link event.
                _identityBluetoothEngine.DeviceConnectionChanged -= OnRawLinkChangedForProfile;
                _identityBluetoothEngine.DeviceConnectionChanged += OnRawLinkChangedForProfile;
            }
        }

        private void DetachLocalProfileIdentity()
        {
            LocalProfileIdentityNotifier.IdentityChanged -= OnLocalProfileIdentityChanged;
            if (_identityBluetoothEngine is not null)
            {
                _identityBluetoothEngine.DeviceConnectionChanged -=
                    OnRawLinkChangedForProfile;
            }
            // Cleared after unhooking so a later detach does not touch a previous engine.
            _identityBluetoothEngine = null;
        }

        private Task OnRawLinkChangedForProfile(bool connected)
        {
            // A raw link change is fed into the same notifier as other identity changes, with the
            // page's dispatcher.
            LocalProfileIdentityNotifier.Notify(Dispatcher);
            return Task.CompletedTask;
        }

        private void OnLocalProfileIdentityChanged()
        {
            // An unloaded page ignores the change; its cards are not refreshed.
            if (!IsLoaded)
            {
                return;
            }
            // Pending edits are dropped before the card order is reloaded, so no edit from the
            // previous profile is applied under the new one.
            CancelIdentityBoundLimitEdits();
            LoadCompactCardOrder();
            // The cached offline-drop row belongs to the old identity and is cleared before the
            // cards are rebuilt.
            _offlineDropRow = null;
            RefreshControlCards();
        }

        // Drops every pending limit edit bound to the previous profile/device.
        private void CancelIdentityBoundLimitEdits()
        {
            // Holds stop first, then every pending target, device, burst and gesture field is
            // nulled.
            StopControlHolds();
            _allowedChargeDropHold = null;
            pendingLimitBurst = null;
            pendingLimitTarget = null;
            pendingLimitDevice = null;
            _pendingOfflineDrop = null;
            _limitGesture = null;
            // The slider's own edit is cancelled and the slider disabled in the same step.
            BatteryComponent.CancelLimitEdit();
            BatteryComponent.IsEnabled = false;
        }

        private (SchedulerResumeSession Session, SchedulerNotice Notice)? CurrentSchedulerNotice()
        {
            ControlEngine? control = App.ControlEngine;
            SchedulerEngine? scheduler = App.SchedulerEngine;
            // Returns null if any precondition fails: scheduler controls are unusable, there is no
            // scheduler, the notice was dismissed, no battery percent is known, or no status
            // selection can be captured.
            if (control?.CanUseSchedulerControls != true ||
                scheduler is null ||
                scheduler.IsNoticeDismissed(control) ||
                !batteryEngine.TryGetCurrentPercent(out uint percent) ||
                scheduler.CaptureStatusSelection(control) is not
                    { } captured)
            {
                return null;
            }
            var (binding, status, topUp) = captured;

            // One timestamp feeds both the resume countdown and the seconds until status.At, so
            // the two agree; an At 90 seconds ahead gives 90, and one in the past gives a negative
            // value.
            DateTime now = DateTime.UtcNow;
            long? until = scheduler.SecondsUntilScheduleResumeStarts(
                now, status, percent);
            // The rules decide whether a notice applies; null from them hides it.
            if (SchedulerNoticeRules.Present(
                status.TopUp,
                until,
                (status.At - now).TotalSeconds,
                percent,
                topUp,
                binding.Skipped) is not { } notice)
            {
                return null;
            }
            return (binding.Session, notice);
        }

        private void ControlCardsLinkChanged(
            object? sender,
            string description,
            bool connected)
        {
            // Nothing is queued once dispatcher shutdown has begun.
            if (Dispatcher.HasShutdownStarted)
            {
                return;
            }
            Dispatcher.BeginInvoke(() =>
            {
                // The event must come from both the engine this page subscribed to and the app's
                // current engine, and the page must still be the shown content; events from a
                // replaced engine are dropped.
                if (!IsLoaded ||
                    sender != subscribedBluetoothEngine ||
                    sender != App.BluetoothEngine ||
                    NavigationService?.Content != this)
                {
                    return;
                }
                RefreshCompactCards();
                UpdateSchedulerSummary();
                RefreshSchedulerNotice();
                RefreshSchedulerResumeCard();
            });
        }

        /// <summary>
        /// Notice body link: opens the Scheduler window while a notice is shown.
        /// </summary>
        private void SchedulerNoticeOpen_Click(object sender, RoutedEventArgs e)
        {
            // Rechecked at click time, so a link clicked on a notice that is no longer current
            // opens nothing.
            if (CurrentSchedulerNotice() is not null)
            {
                _pageManager.OpenSchedulerWindow();
            }
        }

        /// <summary>
        /// Notice × icon: dismisses the shown notice.
        /// </summary>
        private void SchedulerInfoCloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: SchedulerResumeSession shown })
            {
                DismissSchedulerNotice(shown);
            }
        }

        private void DismissSchedulerNotice(SchedulerResumeSession shown)
        {
            // Only the session that is still current can be dismissed; a stale Tag only triggers
            // the repaint.
            if (CurrentSchedulerNotice() is { } current &&
                shown.SameAs(current.Session))
            {
                App.SchedulerEngine?.TryDismissShownNotice(shown, App.ControlEngine);
            }
            RefreshSchedulerNotice();
        }

        private void RefreshSchedulerNotice()
        {
            var current = CurrentSchedulerNotice();
            // The Tag holds the shown session so the close button dismisses that exact session.
            SchedulerInfoCloseButton.Tag = current?.Session;
            SchedulerInfoText = current?.Notice.Text ?? string.Empty;
            if (current is { } shown)
            {
                // The tint is applied only when a notice exists; with none, the empty text hides
                // the card and the previous tint is left in place.
                ApplySchedulerNoticeTint(shown.Notice.Tint);
            }
            // Notifications update the bound text and section visibility before the animation
            // state is evaluated.
            NotifyPropertyChanged(nameof(SchedulerInfoText));
            NotifyPropertyChanged(nameof(SchedulerSectionVisibility));
            UpdateSchedulerCardAnimation();
        }

        private void SchedulerCard_IsVisibleChanged(
            object sender,
            DependencyPropertyChangedEventArgs e)
        {
            UpdateSchedulerCardAnimation();
        }

        private void UpdateSchedulerCardAnimation()
        {
            // Animations loop forever, so they run only while the cards are
            // actually on screen.
            bool animate = IsLoaded &&
                SystemParameters.ClientAreaAnimation &&
                !SystemParameters.HighContrast;
            // Notice pulse: 2 seconds to scale 1.15. Resume pulse: 1.5 seconds to
            // ControlFontScaleFactor. Both are also gated on system animation being enabled and
            // high contrast being off.
            SetSchedulerPulse(
                SchedulerNoticeRing, SchedulerNoticeScale,
                animate && SchedulerInfoCard?.IsVisible == true,
                ref animateSchedulerNotice, 2.0, 1.15);
            SetSchedulerPulse(
                SchedulerResumeRing, SchedulerResumeScale,
                animate && SchedulerResumeCard?.IsVisible == true,
                ref animateSchedulerResume, 1.5, ControlFontScaleFactor);
        }

        // Pulse: scale 1 -> peak and ring opacity 0.3 -> 0.7, autoreversing
        // forever. Stopping removes the animations so nothing runs unseen.
        private static void SetSchedulerPulse(
            Ellipse? ring,
            ScaleTransform? scale,
            bool animate,
            ref bool running,
            double seconds,
            double peak)
        {
            // Returns when an element is missing or the state is unchanged, so repeated refreshes
            // do not restart a running pulse; the flag is not touched when an element is null.
            if (ring is null || scale is null || running == animate)
            {
                return;
            }
            running = animate;

            DoubleAnimation Pulse(
                double from,
                double to,
                double duration) => new(from, to, TimeSpan.FromSeconds(duration))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            // One animation instance drives both ScaleX and ScaleY so they stay in step; passing
            // null to BeginAnimation removes the animation.
            DoubleAnimation? glow = animate ? Pulse(1.0, peak, seconds) : null;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, glow);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, glow);
            // The ring fades over 0.9 of the scale period, 1.8 seconds for a 2 second pulse, so
            // glow and scale drift against each other.
            ring.BeginAnimation(
                UIElement.OpacityProperty,
                animate ? Pulse(0.3, 0.7, seconds * 0.9) : null);
        }

        private void ApplySchedulerNoticeTint(SchedulerNoticeTint tint)
        {
            // Yellow and violet get their own tint and accent keys; any other tint falls back to
            // blue.
            var (background, accent) = tint switch
            {
                SchedulerNoticeTint.Yellow => (
                    "ShellControlTintYellow",
                    "ControlStatusYellowAccent"),
                SchedulerNoticeTint.Violet => (
                    "ShellControlTintViolet",
                    "ControlStatusVioletAccent"),
                _ => (
                    "ShellControlTintBlue",
                    "MacBrushAccent"),
            };
            // High contrast replaces both with shell background and primary text brushes.
            if (SystemParameters.HighContrast)
            {
                background = "ShellBrushBackground";
                accent = "ShellBrushTextPrimary";
            }
            // Resource references keep the card, icon, ring and disc following theme changes after
            // this call.
            SchedulerInfoCard.SetResourceReference(Border.BackgroundProperty, background);
            SchedulerNoticeIcon.SetResourceReference(TextBlock.ForegroundProperty, accent);
            SchedulerNoticeRing.SetResourceReference(Shape.StrokeProperty, accent);
            SchedulerNoticeDisc.SetResourceReference(Shape.FillProperty, accent);
        }
    }
}
