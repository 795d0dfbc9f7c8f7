/*
 * Drives the two compact status tiles on the main page (Power, which can become a Sound Alarm
 * tile, and Connection), plus the scheduler and Fleet summary cards and the charge limit stepper.
 * Size-change handlers choose between side-by-side and stacked tiles and rescale the stepper and
 * battery art from the window's client area. Clicks and Enter or Space presses open dialogs,
 * covers or pages through the page manager and the engines on App. Charge limit edits from the
 * slider are checked again at commit time, and stepper edits are batched through a debounce timer
 * with a maximum wait. Status text is only assigned when it differs from what is shown.
 */
using ZenbeTro.CustomControls;
using ZenbeTro.Dialogs;
using ZenbeTro.Engines;
using ZenbeTro.Extensions;
using ZenbeTro.Helpers;
using ZenbeTro.Managers;
using ZenbeTro.Services.Fleet;
using ZenbeTro.Services.Layout;
using ZenbeTro.Settings;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Text.RegularExpressions;

namespace ZenbeTro.Pages
{
	public partial class MainPage : Page, INotifyPropertyChanged
	{
        /// <summary>
        /// Reconciles the Connection tile subtitle on a regressed link edge, once the
        /// engine reports whether a silent reconnect is running.
        /// </summary>
        private async void RefreshReconnectSubtitle()
        {
            // With no engine there is no reconnect state to ask about, so the subtitle is left as
            // it is.
            var engine = App.BluetoothEngine;
            if (engine is null)
            {
                return;
            }

            // The generation is taken before the await so that a result belonging to an earlier
            // link can be recognised and dropped once the query returns.
            var generation = engine.ConnectionGeneration;

            bool reconnecting;
            try
            {
                reconnecting = await engine.IsSilentReconnectRunning().ConfigureAwait(true);
            }
            catch (Exception)
            {
                // If the query fails, nothing is changed on screen and the subtitle keeps whatever
                // it last showed.
                return;
            }

            DispatcherExtensions.SafeInvoke(Dispatcher, () =>
            {
                // Drop the result if the page has unloaded, the engine instance was replaced, or
                // the connection generation moved on during the await.
                if (!IsLoaded
                    || !ReferenceEquals(engine, App.BluetoothEngine)
                    || generation != engine.ConnectionGeneration)
                {
                    return;
                }

                // If the link is back up, the connected painting owns the tile, so an offline or
                // reconnecting text must not overwrite it.
                if (IsDeviceConnected && engine.IsConnected)
                {
                    return;
                }

                // An empty subtitle means no reconnect is running. The power value is written on
                // every pass, while the subtitle and repaint are skipped when the subtitle already
                // matches.
                var expected = reconnecting ? "Reconnecting…" : string.Empty;
                PowerCardValue.Text = reconnecting ? "Reconnecting…" : OfflinePowerValue();

                if (ConnectionCardSubtitle.Text == expected)
                {
                    return;
                }

                ConnectionCardSubtitle.Text = expected;
                PaintConnectionTile();
            });
        }

		private static string AppliedPowerModeTitle(PowerMode? mode) => mode switch
		{
			PowerMode.FullPD => "Full Power",
			PowerMode.HalfPD => "Half PD",
			PowerMode.Basic => "Basic 5V",
			_ => "Power",
		};

		private static string OfflinePowerValue()
		{
			// Fixed priority: a connection attempt wins over a running scan, and the plug-in
			// prompt shows only when neither is active.
			if (App.BluetoothEngine?.ConnectionInProgress == true)
			{
				return "Connecting…";
			}

			if (App.BLEScanEngine?.IsScanning == true)
			{
				return "Finding Sysanix…";
			}

			return "Plug into a Sysanix to start";
		}

		private void PaintPowerTile()
		{
			// A null battery engine counts as not charging, which gives the gray tint and
			// secondary text brush.
			var charging = batteryEngine?.IsCharging == true;
			PaintStatusTile(
				PowerStatusCard,
				PowerBadge,
				PowerCardIcon,
				charging ? "ShellControlTintGreen" : "ShellControlTintGray",
				charging ? "MacBrushSuccess" : "ShellBrushTextSecondary");
		}

		private void PaintStatusTile(
			Border card,
			System.Windows.Shapes.Ellipse badge,
			System.Windows.Shapes.Path glyph,
			string tintKey,
			string accentKey)
		{
			// Resource references rather than brush values keep the tile following theme resource
			// changes without repainting.
			card.SetResourceReference(Border.BackgroundProperty, tintKey);
			badge.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, accentKey);
			glyph.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, accentKey);
		}

		private void UpdateCompactTileMetrics()
		{
			// A zero width means layout has not run yet; sizing from it would wrongly pick the
			// compact values.
			if (ControlLayout.ActualWidth <= 0)
			{
				return;
			}

			// Layouts narrower than 400 get the compact height and a 12 instead of 14 point font
			// on both tiles and the alarm title.
			var compact = ControlLayout.ActualWidth < 400;
			double tileMinHeight = compact ? ChargeLimitMaximum : 120d;
			var tileFontSize = compact ? 12d : 14d;
			PowerStatusCard.MinHeight = tileMinHeight;
			ConnectionStatusCard.MinHeight = tileMinHeight;
			PowerCardValue.FontSize = tileFontSize;
			ConnectionCardValue.FontSize = tileFontSize;
			SoundAlarmTileTitle.FontSize = tileFontSize;
		}

		// The compact status row wraps the tiles once the font-scaled Battery Health
		// and Connection text no longer fit side by side.
		private void CompactStatusRow_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Only width changes cancel the card gesture; a height-only change goes straight to
			// the stack decision.
			if (e.WidthChanged)
			{
				CancelCompactCardGesture();
			}

			ApplyCompactTileStack(ControlLayoutRules.StacksCompactTiles(e.NewSize.Width));
		}

		private void ApplyCompactTileStack(bool stack)
		{
			// Repeated size events with the same outcome return here, so the grid is only
			// rewritten when the stacking actually flips.
			if (_compactTilesStacked == stack)
			{
				return;
			}

			_compactTilesStacked = stack;
			if (stack)
			{
				// Stacked: Connection moves under Power in column 0 with a 10 pixel top gap, both
				// right-hand columns collapse to zero, and the second row sizes to content.
				Grid.SetRow(ConnectionStatusCard, 1);
				Grid.SetColumn(ConnectionStatusCard, 0);
				ConnectionStatusCard.Margin = new Thickness(0, 10, 0, 0);
				CompactGapColumn.Width = new GridLength(0);
				CompactConnectionColumn.Width = new GridLength(0);
				CompactSecondRow.Height = GridLength.Auto;
			}
			else
			{
				// Side by side: Connection returns to column 2 beside a 10 pixel gap column, takes
				// a star share of the width, and the second row collapses to zero height.
				Grid.SetRow(ConnectionStatusCard, 0);
				Grid.SetColumn(ConnectionStatusCard, 2);
				ConnectionStatusCard.Margin = new Thickness(0);
				CompactGapColumn.Width = new GridLength(10);
				CompactConnectionColumn.Width = new GridLength(1, GridUnitType.Star);
				CompactSecondRow.Height = new GridLength(0);
			}

			// Card order is reapplied after every flip because the cell layout it works on has
			// just changed.
			ApplyCompactCardOrder();
		}

		/// <summary>
		/// The Power tile switches between power monitoring and the Sound Alarm state:
		/// while the alarm is shown, the tile turns into a button for the Sound Alarm
		/// settings and takes its colours from the alarm state.
		/// </summary>
		private void UpdateSoundAlarmTile()
		{
			var tile = Services.SoundAlarm.SoundAlarmMonitor.CurrentTile();
			var alarmMode = tile.ShowsAlarm;
			// Exactly one of the two contents is visible, and OpenPowerOrSoundAlarm relies on this
			// visibility to decide what a click opens.
			PowerTileContent.Visibility = alarmMode ? Visibility.Collapsed : Visibility.Visible;
			SoundAlarmTileContent.Visibility = alarmMode ? Visibility.Visible : Visibility.Collapsed;

			// A press held on a slot the Power tile no longer occupies is cancelled.
			if (compactPressed != null
				&& compactHeldPowerSlot != ActiveCompactId)
			{
				CancelCompactCardGesture();
			}

			// Order is reapplied before the early return so it also follows the tile switching
			// back to power monitoring.
			ApplyCompactCardOrder();
			if (!alarmMode)
			{
				PaintPowerTile();
				AutomationProperties.SetName(PowerStatusCard, "Power monitoring");
				return;
			}

			SoundAlarmTileTitle.Text = tile.Title;
			SoundAlarmTileSubtitle.Text = tile.Subtitle;
			// Monitoring maps to green and TargetReached to red; every other kind falls to orange,
			// with matching accent brushes below.
			var tintKey = tile.Kind switch
			{
				Services.SoundAlarm.SoundAlarmTileKind.Monitoring => "ShellControlTintGreen",
				Services.SoundAlarm.SoundAlarmTileKind.TargetReached => "ShellControlTintRed",
				_ => "ShellControlTintOrange",
			};
			var accentKey = tile.Kind switch
			{
				Services.SoundAlarm.SoundAlarmTileKind.Monitoring => "MacBrushSuccess",
				Services.SoundAlarm.SoundAlarmTileKind.TargetReached => "MacBrushDanger",
				_ => "MacBrushWarning",
			};
			PaintStatusTile(PowerStatusCard, SoundAlarmTileBadge, SoundAlarmTileIcon, tintKey, accentKey);
			// The accessible name carries the alarm title and subtitle, so screen readers hear the
			// current alarm state along with the action.
			AutomationProperties.SetName(PowerStatusCard,
				"Sound Alarm settings. " + tile.Title + ". " + tile.Subtitle);
		}

		private void StartSoundAlarmTile()
		{
			// Removing the handler before adding it keeps exactly one subscription however often
			// the tile is started.
			soundAlarmTileTimer.Tick -= SoundAlarmTileTimer_Tick;
			soundAlarmTileTimer.Tick += SoundAlarmTileTimer_Tick;
			soundAlarmTileTimer.Start();
		}

		private void StopSoundAlarmTile()
		{
			// The timer is stopped before the handler is removed, so no tick reaches a handler
			// after stop returns.
			soundAlarmTileTimer.Stop();
			soundAlarmTileTimer.Tick -= SoundAlarmTileTimer_Tick;
		}

		/// <summary>
		/// Advances the alarm state while the tile is on screen by refreshing the
		/// compact cards on every tick.
		/// </summary>
		private void SoundAlarmTileTimer_Tick(object sender, EventArgs e)
		{
			UpdateCompactCards();
		}

		private void OpenSoundAlarmSettings()
		{
			try
			{
				var owner = Window.GetWindow(this);
				var dialog = new SoundAlarmSettingsDialog
				{
					Owner = owner,
				};
				// ShowDialog blocks here until the dialog closes, so the refresh below sees
				// whatever the user saved.
				dialog.ShowDialog();
			}
			catch (Exception ex)
			{
				LoggingHelper.Log("Sound alarm tile: could not open settings: " + ex.Message, "MainPage");
			}

			// Runs on both success and failure, so the tile reflects the current alarm state
			// either way.
			UpdateCompactCards();
		}

		private void PowerStatusCard_KeyDown(object sender, KeyEventArgs e)
		{
			// Card reordering keys are handled first; only keys it does not consume can activate
			// the tile.
			if (TryMoveCompactCardFromKey(PowerStatusCard, e))
			{
				return;
			}

			// Auto-repeat is ignored so holding Enter or Space opens the target once rather than
			// on every repeat.
			if (e.IsRepeat
				|| (e.Key != Key.Enter && e.Key != Key.Space))
			{
				return;
			}

			e.Handled = true;
			OpenPowerOrSoundAlarm();
		}

		private string ConnectionDeviceName() => vars.settings.DeviceName ?? string.Empty;

		private void UpdateControlLayoutMetrics()
		{
			SwipeHintText.Visibility = ControlLayout.IsLandscape ? Visibility.Collapsed : Visibility.Visible;
			UpdateChargeStepperMetrics();
			UpdateCompactTileMetrics();
		}

		/// <summary>
		/// Derives button, font and scale sizes from the window viewport, then positions the limit
		/// row and battery art from the chosen scale.
		/// </summary>
		private void UpdateChargeStepperMetrics()
		{
			if (ControlLayout.ActualWidth <= 0)
			{
				return;
			}

			var landscape = ControlLayout.IsLandscape;
			var (viewportWidth, viewportHeight) = StepperViewportSize();
			var narrow = viewportWidth < 400;
			// SmallPhone tier, as ControlLayoutRules.SizeClassFor classifies the height.
			var smallPhone = !landscape
				&& ControlLayoutRules.SizeClassFor(viewportHeight) == ControlSizeClass.Small;
			// Example: a narrow viewport with a font scale factor of 1.25 gives 54 × 1.25 = 67.5
			// pixel square buttons.
			var buttonSize = (narrow ? 54d : 60d) * ControlFontScaleFactor;

			ChargeLimitMinusButton.Width = ChargeLimitMinusButton.Height = buttonSize;
			ChargeLimitPlusButton.Width = ChargeLimitPlusButton.Height = buttonSize;
			ChargeLimitValueText.FontSize = (narrow ? 28 : 32) * ControlFontScaleFactor;
			// MinWidth grows in proportion to the font size against the reference size, so wider
			// digits at larger scales do not make the value text jump in width.
			ChargeLimitValueText.MinWidth = ChargeLimitValueMinWidth
				* ChargeLimitValueText.FontSize
				/ ChargeLimitValueReferenceFontSize;

			// Landscape shrinks the quick controls to 0.78, a small portrait phone to 0.9, and
			// everything else keeps full size.
			var scale = landscape ? 0.78 : (smallPhone ? 0.9 : 1.0);
			QuickControlsScale.ScaleX = scale;
			QuickControlsScale.ScaleY = scale;

			UpdateLimitRowShift(landscape, scale);
			UpdateBatteryArtSlot(landscape);
		}

		/// <summary>
		/// The stepper row's effective width/height right now, from the parent window's
		/// client area (minus the caption and resize frame borders). Falls back to the
		/// layout's own size when no window exists.
		/// </summary>
		private (double Width, double Height) StepperViewportSize()
		{
			var window = Window.GetWindow(this);
			if (window is null || window.ActualWidth <= 0 || window.ActualHeight <= 0)
			{
				return (ControlLayout.ActualWidth, ControlLayout.ActualHeight);
			}

			// The vertical frame borders are subtracted from both sides of the width; the height
			// loses the caption plus both horizontal frame borders.
			var clientWidth = window.ActualWidth
				- 2 * SystemParameters.ResizeFrameVerticalBorderWidth;
			var clientHeight = window.ActualHeight
				- SystemParameters.WindowCaptionHeight
				- 2 * SystemParameters.ResizeFrameHorizontalBorderHeight;
			// Results are clamped at zero so a tiny window cannot produce a negative viewport.
			return (Math.Max(0, clientWidth), Math.Max(0, clientHeight));
		}

		private void UpdateLimitRowShift(bool landscape, double scale)
		{
			// Portrait or an unmeasured pane clears the horizontal shift, and the vertical lift is
			// only applied in landscape.
			QuickControlsShift.Y = landscape ? LimitRowLandscapeLift : 0;
			if (!landscape || ControlPane.ActualWidth <= 0)
			{
				QuickControlsShift.X = 0;
				return;
			}

			var scaledRowWidth = QuickControlsRow.ActualWidth * scale;
			// The shift is capped at half the free space beside the scaled row. Example: a 500
			// pane and a 400 row at 0.78 give 312, so at most 94; a row wider than the pane gives
			// a negative cap, which the clamp turns into zero.
			var maxShift = (ControlPane.ActualWidth - scaledRowWidth) / 2;
			QuickControlsShift.X = Math.Max(0, Math.Min(LimitRowLandscapeShift, maxShift));
		}

		private void UpdateBatteryArtSlot(bool landscape)
		{
			if (BatteryViewbox is null)
			{
				return;
			}

			if (landscape)
			{
				// In landscape the art takes 92 percent of the pane but keeps 24 pixels spare.
				// Example: pane 500 gives available 476 and width 460; pane 300 gives 276 for both
				// terms.
				var pane = ControlLayoutRules.LandscapePaneWidth(ControlLayout.ActualWidth);
				var available = Math.Max(0d, pane - 24d);
				var width = Math.Min(pane * 0.92, available);
				ControlPane.Margin = new Thickness(0, PaneVerticalInset, 0,
					PaneVerticalInset);
				BatteryViewbox.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
				BatteryViewbox.Width = width;
				BatteryComponent.TrackAspectWidthOverHeight = Battery.ArtAspectWidthOverHeight;
				BatteryViewbox.Stretch = Stretch.Fill;
				// Fill stretch with a height derived from the width pins the art to the landscape
				// aspect instead of letting the viewbox choose it.
				BatteryViewbox.Height = width / LandscapeBatteryArtAspect;
				// The left pad is half the leftover space but never more than the spare space.
				// Example: pane 500 and width 460 give min(20, 16) = 16.
				var centeringPad = Math.Min((pane - width) / 2, available - width);
				BatteryViewbox.Margin = new Thickness(centeringPad, 8d, 0, 0);
				BatteryShift.Y = HeroLandscapeDrop;
			}
			else
			{
				BatteryShift.Y = 0;
				ControlPane.Margin = new Thickness(0, 0, 0, PaneVerticalInset);
				BatteryComponent.TrackAspectWidthOverHeight = PortraitBatteryTrackAspect;
				BatteryViewbox.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
				// NaN width and height return the viewbox to automatic sizing, undoing the
				// explicit landscape values.
				BatteryViewbox.Width = double.NaN;
				BatteryViewbox.Stretch = Stretch.Uniform;
				BatteryViewbox.Height = double.NaN;
				BatteryViewbox.Margin = new Thickness(0, PortraitBatteryTopMargin, 0, 0);
			}
		}

		private void StopControlHolds()
		{
			allowedChargeDropMinusHold?.Stop();
			allowedChargeDropPlusHold?.Stop();
		}

		private void OnPowerButton_Clicked(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true;
			OpenPowerOrSoundAlarm();
		}

		/// <summary>
		/// In its sound-alarm state the Power tile opens the Sound Alarm settings
		/// instead of the Power Monitoring feature page.
		/// </summary>
		private void OpenPowerOrSoundAlarm()
		{
			// The visible alarm content, set by UpdateSoundAlarmTile, decides that the click opens
			// the alarm settings instead of power monitoring.
			if (SoundAlarmTileContent.Visibility == Visibility.Visible)
			{
				OpenSoundAlarmSettings();
				return;
			}

			var parent = Window.GetWindow(this) as MainWindow;
			if (parent is null)
			{
				return;
			}

			// The power cover opens only when the control engine runs and the linked device has a
			// live power sensor; otherwise an explanatory alert is shown.
			var live = parent.GetControlEngine()?.IsRunning == true
				&& HasLivePowerSensor(App.BluetoothEngine);
			if (live)
			{
				PowerModeCover.Show(parent);
				return;
			}

			var dialog = DesktopWarningDialog.CreateAlert(
				parent,
				"Power Monitoring",
				"This feature requires a Sysanix device with current sensing capability.",
				null);
			dialog.ShowDialog();
		}

		private void OnSchedulerButton_Clicked(object sender, MouseButtonEventArgs e)
		{
			_ = _pageManager.OpenSchedulerWindow();
		}

		private void OnConnectedDeviceButton_Clicked(object sender, MouseButtonEventArgs e)
		{
			OpenConnectionSettings();
		}

		private void ConnectionStatusCard_KeyDown(object sender, KeyEventArgs e)
		{
			if (TryMoveCompactCardFromKey(ConnectionStatusCard, e))
			{
				return;
			}

			if (e.IsRepeat
				|| (e.Key != Key.Enter && e.Key != Key.Space))
			{
				return;
			}

			e.Handled = true;
			OpenConnectionSettings();
		}

		private async void OpenConnectionSettings()
		{
			try
			{
				// When the connection cover reports that it was shown, page navigation is skipped;
				// otherwise the connection page is opened.
				if (Window.GetWindow(this) is MainWindow mainWindow
					&& ConnectionCover.Show(mainWindow))
				{
					return;
				}

				await _pageManager.NavigateToPage("ConnectionPage");
			}
			catch (Exception ex)
			{
				// As an async void handler, an unhandled exception here would go to the
				// dispatcher, so it is logged and any failure while logging is swallowed too.
				try
				{
					LoggingHelper.Log("OnConnectedDeviceButton_Clicked failed: " + ex.Message);
				}
				catch
				{
					// Ignore logging failures
				}
			}
		}

		private async void OnBatteryHealthMenuItem_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				await _pageManager.NavigateToPage("BatteryHealth");
			}
			catch (Exception ex)
			{
				try
				{
					LoggingHelper.Log("OnBatteryHealthMenuItem_Click failed: " + ex.Message);
				}
				catch
				{
					// Ignore logging failures
				}
			}
		}

		private async void OnBatteryDetailsMenuItem_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				await _pageManager.NavigateToPage("BatteryInfoPopup");
			}
			catch (Exception ex)
			{
				LoggingHelper.Log("Could not open battery details: " + ex.Message, nameof(MainPage));
			}
		}

		private async void ExitAppButton_Clicked(object sender, EventArgs e)
		{
			// The busy flag stops a second click from opening another confirmation while one is
			// already pending.
			if (busy)
				return;

			try
			{
				busy = true;
				var confirmed = await this.AskYesNoDialog("Are you sure you want to exit Sysanix?");
				if (confirmed)
				{
					// Events are unsubscribed before disconnecting so device callbacks do not
					// reach the page during shutdown.
					UnsubscribeEvents();
					await _deviceManager.DisconnectFromDevice();
					Application.Current.Shutdown();
				}
			}
			catch (Exception ex)
			{
				try
				{
					LoggingHelper.Log("ExitAppButton_Clicked failed: " + ex.Message);
				}
				catch
				{
					// Ignore logging failures
				}
			}
			finally
			{
				// Reset in finally so a failed disconnect or dialog does not leave the page
				// refusing every later click.
				busy = false;
			}
		}

		private async void DisconnectButton_Clicked(object sender, EventArgs e)
		{
			if (busy)
				return;

			try
			{
				busy = true;
				var confirmed = await this.AskYesNoDialog("Are you sure you want to disconnect from Sysanix?");
				if (confirmed)
				{
					await _deviceManager.DisconnectFromDevice();
					await Disconnect();
				}
			}
			catch (Exception ex)
			{
				try
				{
					LoggingHelper.Log("DisconnectButton_Clicked failed: " + ex.Message);
				}
				catch
				{
					// Ignore logging failures
				}
			}
			finally
			{
				busy = false;
			}
		}

		private async void SettingsButton_Clicked(object sender, EventArgs e)
		{
			try
			{
				await _pageManager.NavigateToPage("SettingsPage");
			}
			catch (Exception ex)
			{
				try
				{
					LoggingHelper.Log("SettingsButton_Clicked failed: " + ex.Message);
				}
				catch
				{
					// Ignore logging failures
				}
			}
		}

		private async Task Disconnect()
		{
			UnsubscribeEvents();
			// The settings save timer is stopped together with the event subscriptions so neither
			// fires after the page is left.
			saveSettingsTimer.Stop();
			await _pageManager.Back();
		}

		/// <summary>
		/// Updates local control chrome immediately after Fleet role changes.
		/// </summary>
		private void RefreshFleetControls()
		{
			// The Fleet card is refreshed even when the page is not loaded; the charge controls
			// are only re-derived once it is loaded.
			UpdateFleetCard();

			if (!IsLoaded)
			{
				return;
			}

			// Re-derive session state and every bound control label.
			HydrateChargeLimitDisplay();
			NotifyPropertyChanged(nameof(AllowedChargeDropValue));
			NotifyPropertyChanged(nameof(AllowedChargeDrop));
			UpdateChargeLimitButtons();
			UpdateAllowedChargeDropButtons();
		}

		private void FleetCard_Click(object sender, RoutedEventArgs e)
		{
			(Application.Current.MainWindow as MainWindow)?.OpenFleet();
		}

		private void SchedulerSummary_Click(object sender, RoutedEventArgs e)
		{
			_ = _pageManager.OpenSchedulerWindow();
		}

		private void ReloadSchedulerSummaryProfile()
		{
			var storeManager = App.JsonSettingsManager;
			var view = OfflineLocalProfileAccess.ReadLocalProfile(settingsManager, storeManager);
			schedulerSummaryTarget = view.Target;
			// A stored known profile is shown as it is, fresh defaults read the fresh schedule,
			// and any other source leaves no profile, which is passed to the summary as null.
			offlineSchedulerSummaryProfile = view.Target.Source switch
			{
				LocalProfileSource.StoredKnown => view.ProfileSettings,
				LocalProfileSource.FreshDefaults =>
					OfflineLocalProfileAccess.ReadFreshSchedule(storeManager),
				_ => null,
			};
		}

		private void SchedulerSummaryTimer_Tick(object sender, EventArgs e)
		{
			UpdateSchedulerSummary();
		}

		private void UpdateSchedulerSummary()
		{
			if (SchedulerSummaryText == null)
			{
				return;
			}

			var now = DateTime.UtcNow;
			// Only the connected device that is the managed one drives the live status;
			// otherwise the summary comes from the stored local profile.
			var managedAddress = OfflineLocalProfileAccess.ManagedDeviceAddress();
			// A managed address of zero, missing settings, or a different connected address all
			// send the summary down the offline path.
			var isOfflineSchedulerManaged = managedAddress == 0
				|| vars.settings == null || vars.settings.DeviceAddress != managedAddress;
			if (!isOfflineSchedulerManaged)
			{
				var scheduler = App.SchedulerEngine;
				var control = App.ControlEngine;
				// Status precedence: a top-up in progress reads as charging to target; otherwise,
				// for a binding that is not skipped and with a known percent, an enforced base
				// turns it into charging to base or holding base charge.
				var status = "Enabled";
				if (control?.CanUseSchedulerControls == true)
				{
					var state = scheduler?.CaptureStatusSelection(control);
					if (state.HasValue)
					{
						status = state.Value.TopUpInProgress ? "Charging to target" : "Enabled";
						if (!state.Value.Binding.Skipped
							&& status == "Enabled"
							&& batteryEngine.TryGetCurrentPercent(out var percent))
						{
							var occurrence = state.Value.Occurrence;
							var buffer = scheduler.EstimationBufferSeconds(
								vars.settings.SchedulerEstimationBuffer);
							if (occurrence.EnforcedBase(
								now,
								percent,
								vars.settings.SchedulerBaseEnforcementWindow,
								buffer) is int enforced)
							{
								// Example: a battery at 35 percent with an enforced base of 40
								// reads as charging to base, and at 40 or above as holding base
								// charge.
								status = percent < enforced ? "Charging to base" : "Holding base charge";
							}
						}
					}
				}

				var summary = SchedulerSummary.Describe(vars.settings, now, status);
				if (SchedulerSummaryText.Text != summary)
				{
					SchedulerSummaryText.Text = summary;
				}
			}
			else
			{
				// The stored profile is only used while offline and when its target address
				// matches the last managed device; otherwise the summary is described from null.
				var summaryProfile = OfflineLocalProfileAccess.OfflineContextNow(settingsManager)
					&& schedulerSummaryTarget.Address
						== OfflineLocalProfileAccess.LastManagedAddress(App.JsonSettingsManager)
					? offlineSchedulerSummaryProfile
					: null;
				var summary = SchedulerSummary.Describe(summaryProfile, now, "Enabled");
				if (SchedulerSummaryText.Text != summary)
				{
					SchedulerSummaryText.Text = summary;
				}
			}
		}

		private void UpdateFleetCard()
		{
			var fleet = FleetController.Instance;
			var summary = fleet.IsLinked ? fleet.Summary : null;
			string text;
			if (summary != null)
			{
				// Example: 3 total, 1 charging and 2 unavailable read "3 devices · 1 charging · 2
				// offline"; a total of exactly 1 uses the singular.
				var devices = summary.Total == 1 ? "1 device" : $"{summary.Total} devices";
				text = $"{devices} · {summary.Charging} charging · {summary.Unavailable} offline";
			}
			else
			{
				// Without a summary, a linked Fleet offers the dashboard, the plain not-connected
				// status is replaced with a link prompt, and any other status is shown as it is.
				text = fleet.IsLinked
					? "Linked · Open dashboard"
					: (fleet.Status == "Fleet is not connected."
						? "Not linked · Open Fleet"
						: fleet.Status);
			}

			// Only touch the text when it actually changed.
			if (FleetCardStatus.Text != text)
			{
				FleetCardStatus.Text = text;
			}
		}

		private void SubscribeFleetCounts()
		{
			var fleet = FleetController.Instance;
			// Each handler is removed before it is added so repeated subscription never doubles
			// the refreshes.
			fleet.SummaryChanged -= RefreshFleetCounts;
			fleet.SummaryChanged += RefreshFleetCounts;
			// Member and leader changes refresh the fleet card too.
			fleet.Changed -= RefreshFleetCounts;
			fleet.Changed += RefreshFleetCounts;
			// The host window is remembered so unsubscribing detaches from the same window that
			// was subscribed, even if the page is no longer in it.
			fleetHostWindow = Window.GetWindow(this);
			if (fleetHostWindow != null)
			{
				fleetHostWindow.Activated -= OnHostWindowActivated;
				fleetHostWindow.Activated += OnHostWindowActivated;
			}
			fleet.RefreshSummary(false);
		}

		private void UnsubscribeFleetCounts()
		{
			FleetController.Instance.SummaryChanged -= RefreshFleetCounts;
			FleetController.Instance.Changed -= RefreshFleetCounts;
			if (fleetHostWindow != null)
			{
				fleetHostWindow.Activated -= OnHostWindowActivated;
			}
			fleetHostWindow = null;
		}

		private void RefreshFleetCounts()
		{
			// The card is updated through the page's dispatcher, so the handler can be raised from
			// any thread.
			DispatcherExtensions.SafeInvoke(Dispatcher, UpdateFleetCard);
		}

		private void OnHostWindowActivated(object sender, EventArgs e)
		{
			FleetController.Instance.RefreshSummary(true);
		}

		private void OnBatteryLimitSliderMoved(uint limit)
		{
			// The captured gesture and prompt are read and cleared first, so each gesture is
			// consumed once even when a check below returns early.
			var gesture = _limitGesture;
			var manual = _gestureManualPrompt;
			_limitGesture = null;
			_gestureManualPrompt = null;
			// A slider release on the current limit writes nothing.
			if (limit == BatteryChargeLimit)
			{
				return;
			}

			// Commit-time revalidation against the same predicate the press used, so a
			// profile, link or engine change since the press cannot leak a limit write.
			var (view, _) = ResolveMainChargeLimit();
			if (gesture is not { } captured
				|| !ChargeLimitGestureRules.CommitApplies(
				captured,
				view.Target,
				IsDeviceConnected,
				App.ControlEngine,
				App.GetCurrentDeviceAddressAsULong(),
				(int)limit))
			{
				LoggingHelper.Log(
					"MainPage: charge limit gesture no longer applies (profile, link or engine changed); not applied",
					"MainPage");
				// After a refused commit the display is rehydrated so the slider stops showing a
				// limit that was never applied.
				HydrateChargeLimitDisplay();
				return;
			}

			ApplyChargeLimitEdit((int)limit, fromSlider: true,
				gestureManual: manual, capturedGesture: true);
		}

		private void ChargeLimitMinus_Click(object sender, RoutedEventArgs e) => StepChargeLimit(-1);

		private void ChargeLimitPlus_Click(object sender, RoutedEventArgs e) => StepChargeLimit(1);

		private void StepChargeLimit(int delta)
		{
			// A pointer edit in progress refuses the step; a pending pointer edit is flushed first
			// so the step starts from the flushed limit.
			switch (ChargeLimitStepRules.Decide(
				BatteryComponent.IsPointerEditing,
				BatteryComponent.HasPendingLimitEdit))
			{
			case ChargeLimitStepRules.StepAction.Refuse:
				return;
			case ChargeLimitStepRules.StepAction.FlushThenStep:
				BatteryComponent.FlushPendingLimitEdit();
				break;
			}

			var current = (int)BatteryChargeLimit;
			var step = delta * ControlUiPreferences.Instance.ChargeLimitStep;
			// Stepping down never goes below the minimum and never raises the limit. Example with
			// a minimum of 50: from 80 with step −5 gives 75, while from 40 it stays 40. Stepping
			// up is capped at the maximum.
			var next = step < 0
				? Math.Min(current, Math.Max(ChargeLimitMinimum, current + step))
				: Math.Min(ChargeLimitMaximum, current + step);
			if (next == current)
			{
				// A press that lands on the existing limit leaves a pending limit burst alone.
				if (pendingLimitBurst is not null)
				{
					return;
				}
				// Pressing at a clamp still serves a pending manual-power-on prompt.
				if (CaptureManualLimitPrompt() is { } silentCapture)
				{
					QueueManualLimitPrompt(silentCapture);
					return;
				}
				if (ConnectedChargeLimitCommit.Capture() is { } silentConnectedCapture)
				{
					ConnectedChargeLimitCommit.ResumeFromHardwareMode(silentConnectedCapture);
				}
				return;
			}

			ApplyChargeLimitEdit(next, fromSlider: false);
		}

		private void MarkChargeEdit(bool allowedChargeDrop = false)
		{
			// Only the first edit of a batch records the device binding; later edits keep it, so
			// the whole batch belongs to one device.
			pendingDevice ??= CurrentDeviceBinding();
			if (allowedChargeDrop)
			{
				pendingAllowedChargeDropEdit = true;
			}
		}

		private void ScheduleChargeActionCommit()
		{
			// The clock starts at the first edit of a batch. Once ChargeActionMaxWait has passed,
			// edits commit at once instead of restarting the debounce, so steady clicking cannot
			// postpone the commit forever.
			chargeEditsStartedUtc ??= DateTime.UtcNow;
			if (DateTime.UtcNow - chargeEditsStartedUtc.Value >= ChargeActionMaxWait)
			{
				FlushPendingChargeAction();
				return;
			}

			// Stopping and restarting the timer restarts its full interval, so the commit waits
			// for a pause after the last edit.
			chargeActionDebounce.Stop();
			chargeActionDebounce.Start();
		}

		private void ChargeActionDebounce_Tick(object? sender, EventArgs e)
		{
			FlushPendingChargeAction();
		}

		private void FlushPendingChargeAction()
		{
			// The debounce is stopped before committing so an already-flushed batch does not get a
			// second tick.
			chargeActionDebounce.Stop();
			CommitPendingChargeEdits();
		}
	}
}
