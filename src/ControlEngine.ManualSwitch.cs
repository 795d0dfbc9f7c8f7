/*
 * Runs the Manual Switch mode of ControlEngine, plus a zero-power recovery timer, laptop PD
 * recovery and a diagnostic snapshot. Each manual request first takes manualOperationGate without
 * waiting and checks its captured binding under manualGate. It copies the connection and link
 * generation, then releases the lock for the Bluetooth reads and writes, and checks again under
 * the lock before changing state. Incrementing manualGeneration makes every binding captured
 * earlier stale. ArmFlip records the charging flip a command should cause, so that
 * ConsumeManualSwitchExpectedFlip can tell it from a plug event. Link loss and teardown clear the
 * manual state without sending anything.
 */
using ZenbeTro.Engines;
using ZenbeTro.Engines.ManualSwitch;
using ZenbeTro.Engines.Passthrough;
using ZenbeTro.Helpers;
using ZenbeTro.Models;
using ZenbeTro.Services.Analytics;
using ZenbeTro.Services.Firmware;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZenbeTro
{
	public partial class ControlEngine : IDisposable
	{
		/// <summary>
		/// Uses the last applied mode, or the mode derived from settings when none was applied.
		/// Basic gives pdmo 1 and half 0, HalfPD gives 2 and 1, and any other mode gives 2 and 0.
		/// </summary>
		private void GetDesiredPdmoAndHalf(out int pdmo, out int half)
		{
			PowerMode effectiveMode = (lastAppliedPowerMode ?? DetermineEffectiveMode((PowerMode)vars.settings.PowerDeliveryMode));
			if (effectiveMode == PowerMode.Basic)
			{
				pdmo = 1;
				half = 0;
				return;
			}
			if (effectiveMode == PowerMode.HalfPD)
			{
				pdmo = 2;
				half = 1;
				return;
			}
			pdmo = 2;
			half = 0;
		}

		/// <summary>
		/// Sets the expected power state to Charging and stamps the recovery time before the retry
		/// begins. The retry target is HalfPD for a half-only check, otherwise the mode derived
		/// from the saved mode. ShouldRecoverLaptopPd is passed as the guard, so the retry can test
		/// it again while steps are sent.
		/// </summary>
		private async Task RecoverLaptopPdAsync(PowerModeTarget bound, long owner, LaptopPdCheck check, CancellationToken token)
		{
			if (!ShouldRecoverLaptopPd(bound, owner, check, token))
			{
				return;
			}
			expectedPowerState = PowerState.Charging;
			lastRecoveryRun = DateTime.Now;
			await PowerModeResumeRules.RetryLaptopPdAsync(check.HalfOnly ? PowerMode.HalfPD : DetermineEffectiveMode((PowerMode)check.SavedMode), () => ShouldRecoverLaptopPd(bound, owner, check, token), command => SendPowerModeStepAsync(ble, command, token, owner, bound), async delegate
			{
				// The cut counts once the reading drops under the PIO20 threshold, waiting at most 5 s.
				for (int i = 0; i < 25 && lastWatts >= ThresholdPIO20; i++)
				{
					// At 200 ms per pass, 25 passes give the 5 s cap. Cancelling the token makes
					// Task.Delay throw, which ends the wait early.
					await Task.Delay(200, token);
				}
			});
		}

		/// <summary>
		/// True only while the token is not cancelled, the bound step may still be written for this
		/// owner, and the power preference still matches the check.
		/// </summary>
		private bool ShouldRecoverLaptopPd(PowerModeTarget bound, long owner, LaptopPdCheck check, CancellationToken token)
		{
			return !token.IsCancellationRequested && MayWriteBoundStep(bound, owner) && HasMatchingPowerPreference(check);
		}

		/// <summary>
		/// The early return keeps a second timer from being created and keeps the Elapsed handler
		/// from being attached twice. The timer starts disabled, so StartZeroPowerMonitor must run
		/// before any tick fires.
		/// </summary>
		private void InitZeroPowerMonitor()
		{
			if (zeroPowerMonitorTimer != null)
			{
				return;
			}
			zeroPowerMonitorTimer = new System.Timers.Timer(TimeSpan.FromSeconds(3.0).TotalMilliseconds)
			{
				AutoReset = true,
				Enabled = false
			};
			zeroPowerMonitorTimer.Elapsed += ZeroPowerMonitorTimer_Elapsed;
		}

		/// <summary>
		/// The restart counter is reset only when the timer goes from stopped to running; a timer
		/// already running keeps its count. Failures are logged, not thrown.
		/// </summary>
		private void StartZeroPowerMonitor()
		{
			try
			{
				if (zeroPowerMonitorTimer == null)
				{
					InitZeroPowerMonitor();
				}
				if (zeroPowerMonitorTimer != null && !zeroPowerMonitorTimer.Enabled)
				{
					zeroPowerRampRestartCount = 0;
					zeroPowerMonitorTimer.Start();
					LoggingHelper.Log("Zero-power monitor started (3s interval)");
				}
			}
			catch (Exception ex)
			{
				LoggingHelper.Log("Failed to start zero-power monitor: " + ex.Message);
			}
		}

		/// <summary>
		/// Fires every 3 s. The busy flag skips a tick when the previous one has not returned yet.
		/// </summary>
		private void ZeroPowerMonitorTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			if (controlEngineDisposed || ble == null || !ble.IsConnected)
			{
				return;
			}
			if (zeroPowerMonitorBusy)
			{
				return;
			}
			zeroPowerMonitorBusy = true;
			try
			{
				RefreshChargingStatus();
				// The counter is reset when charging is not wanted or when power is above 0 W. The
				// in-progress and ownership exits below return without touching it, so it counts
				// consecutive 0 W ticks where recovery could act.
				if (ChargeWanted(false).GetValueOrDefault() != PowerState.Charging)
				{
					if (zeroPowerRampRestartCount != 0)
					{
						LoggingHelper.Log("Zero-power monitor: desired state not Charging; counter reset to 0");
					}
					zeroPowerRampRestartCount = 0;
					return;
				}
				// Any reading at or below 0.0 counts as zero power.
				if (lastWatts > 0.0)
				{
					zeroPowerRampRestartCount = 0;
					return;
				}
				if (pdmo2FlowInProgress || ((currentPowerRampUp?.IsRampUpInProgress ?? false) || directFullPdCheck?.IsCompleted == false))
				{
					LoggingHelper.Log("Zero-power monitor: Ramp-up already in progress, skipping restart");
					return;
				}
				// The owner is captured once and handed to the flow, so the flow runs under the
				// same ownership that was checked here.
				long owner = CaptureAutomaticOwnership();
				if (!AutomaticMayWrite(owner))
				{
					return;
				}
				zeroPowerRampRestartCount++;
				LoggingHelper.Log($"Zero-power monitor: power=0W detected; restarting ramp-up (attempt {zeroPowerRampRestartCount}/10)");
				AnalyticsService.Instance.TrackZeroPowerDetected(zeroPowerRampRestartCount, 10);
				AnalyticsService.Instance.TrackZeroPowerRecoveryAttempt(zeroPowerRampRestartCount, "pdmo2_two_step_flow");
				CancellationToken token = defaultCancellationTokenSource?.Token ?? CancellationToken.None;
				// The task is not awaited, so the busy flag clears as soon as this tick ends. A
				// later tick relies on the in-progress checks above to avoid starting a second
				// flow. The flow's exceptions are logged and tracked here, because nothing else
				// observes the task.
				Task.Run(async delegate
				{
					try
					{
						await ExecutePdmo2TwoStepFlow(owner, token, true);
					}
					catch (Exception ex)
					{
						LoggingHelper.Log("Zero-power monitor: ramp-up restart failed: " + ex.Message);
						AnalyticsService.Instance.TrackPowerRampUpFailed("zero_power_recovery: " + ex.Message, lastWatts);
					}
				});
				// The tenth attempt is still launched. For example, a counter going from 9 to 10
				// starts the flow on this tick, then resets to 0, stops the timer and raises
				// RequestDestroy.
				if (zeroPowerRampRestartCount >= 10)
				{
					LoggingHelper.Log("Zero-power monitor: 10 consecutive ramp-up attempts with 0W; restarting ControlEngine and returning to scanner");
					AnalyticsService.Instance.TrackZeroPowerRecoveryFailed(10);
					zeroPowerRampRestartCount = 0;
					try
					{
						zeroPowerMonitorTimer?.Stop();
					}
					catch
					{
					}
					RequestDestroy?.Invoke();
				}
			}
			catch (Exception ex)
			{
				LoggingHelper.Log("Zero-power monitor error: " + ex.Message);
			}
			finally
			{
				zeroPowerMonitorBusy = false;
			}
		}

		/// <summary>
		/// Returns null instead of waiting when stateLock is held, when the connection is not the
		/// current one, or when the engine is not running. The link is checked both before and
		/// after reading scheduler and battery data, so a snapshot spanning a reconnect is dropped.
		/// </summary>
		internal DiagnosticState CaptureDiagnosticState(BluetoothEngine connection)
		{
			if (connection == null || !ReferenceEquals(ble, connection) || !Monitor.TryEnter(stateLock))
			{
				return null;
			}
			try
			{
				ulong address = connection.currentDeviceAddress;
				long generation = connection.ConnectionGeneration;
				if (!IsRunning || !connection.IsCurrentLink(address, generation))
				{
					return null;
				}
				ChargingStatusOccurrence? occurrence = vars.settings.ChargingSchedulerEnabled
					? schedulerEngine?.CurrentChargingStatusOccurrence()
					: null;
				// Charging is left unknown until the battery engine has a current percentage.
				bool? physicalCharging = (batteryEngine?.HasCurrentPercent ?? false)
					? batteryEngine.IsCharging
					: null;
				if (!connection.IsCurrentLink(address, generation) || !IsRunning)
				{
					return null;
				}
				// Output and PD supply values appear only if they were recorded on this connection
				// generation; values from an earlier link become null. The desired state and
				// target level are null during the initial charge decision.
				return new DiagnosticState(
					hardwareLimiterActiveReport,
					isInitialChargeDecision ? null : lastDesiredChargingState.ToString(),
					physicalCharging,
					outputReportGeneration == generation ? outputOn : null,
					pdSupplyReportGeneration == generation ? isPdSupplyAvailable : null,
					lastAppliedPowerMode?.GetLabel(),
					wasPausedWithPDMO1,
					WaitingForPowerStateConfirmation,
					vars.chargingIntentionallyPaused,
					stoppedOutputForLimit,
					vars.settings.ChargingSchedulerEnabled && vars.chargingSchedulerActive,
					isInitialChargeDecision ? null : vars.targetChargeLevel,
					occurrence?.Base,
					occurrence?.TopUp);
			}
			finally
			{
				Monitor.Exit(stateLock);
			}
		}

		/// <summary>
		/// Reading under manualGate keeps the five values consistent with each other. The address
		/// is 0 when there is no connection.
		/// </summary>
		internal ManualSwitchSnapshot ManualSwitchState()
		{
			lock (manualGate)
			{
				return new ManualSwitchSnapshot(
					manualModeEnabled,
					manualPowerOn,
					LiveDeviceAddress(),
					manualGeneration,
					manualPowerKnown);
			}
		}

		/// <summary>
		/// The address and manual generation come from the snapshot. The link generation comes from
		/// the current connection, or 0 when there is none.
		/// </summary>
		internal ManualSwitchBinding CaptureManualSwitch(out ManualSwitchSnapshot state)
		{
			state = ManualSwitchState();
			return new ManualSwitchBinding(
				this,
				state.Address,
				state.Generation,
				ble?.ConnectionGeneration ?? 0L);
		}

		/// <summary>
		/// Returns true when manual mode holds automatic charging. When a fleet stop wins, manual
		/// mode is ended and the return is false. The property change is raised after the lock is
		/// released.
		/// </summary>
		private bool HoldsAutomaticChargeForManualSwitch(string origin)
		{
			var ended = false;
			bool hold;
			lock (manualGate)
			{
				var decision = ManualSwitchRules.Precedence(manualModeEnabled, FleetStopActive);
				hold = decision == ManualPrecedence.HoldAutomatic;
				if (decision == ManualPrecedence.FleetYields)
				{
					LoggingHelper.Log("Manual Switch ended by Fleet stop (" + origin + ")", "ControlEngine");
					EndManualModeLocked();
					ended = true;
				}
				else if (hold)
				{
					LoggingHelper.Log("Manual Switch holds automatic charging (" + origin + ")", "ControlEngine");
				}
			}
			if (ended) NotifyPropertyChanged(ManualSwitchPropertyName);
			return hold;
		}

		/// <summary>
		/// WaitAsync(0) does not queue, so a request made while another is running gets the busy
		/// outcome at once.
		/// </summary>
		internal async Task<ManualSwitchOutcome> RequestManualModeAsync(
			ManualSwitchBinding captured,
			bool enabled,
			Func<bool> stillOwner = null)
		{
			if (!await manualOperationGate.WaitAsync(0))
			{
				return new ManualSwitchOutcome(false, BusyMessage);
			}
			try
			{
				return enabled
					? await EnableCoreAsync(captured)
					: await DisableCoreAsync(captured, stillOwner);
			}
			finally
			{
				manualOperationGate.Release();
			}
		}

		/// <summary>
		/// Shares manualOperationGate with RequestManualModeAsync, so a mode change and a power
		/// change never run at the same time.
		/// </summary>
		internal async Task<ManualSwitchOutcome> RequestManualPowerAsync(
			ManualSwitchBinding captured,
			bool on)
		{
			if (!await manualOperationGate.WaitAsync(0))
			{
				return new ManualSwitchOutcome(false, BusyMessage);
			}
			try
			{
				return await PowerCoreAsync(captured, on);
			}
			finally
			{
				manualOperationGate.Release();
			}
		}

		/// <summary>
		/// The connection and link generation are copied under the lock, so the awaited reads
		/// target that same link.
		/// </summary>
		private async Task<ManualSwitchOutcome> EnableCoreAsync(ManualSwitchBinding captured)
		{
			BluetoothEngine connection;
			long link;
			long? capabilities;
			lock (manualGate)
			{
				if (!SameSessionLocked(captured) || !IsBoundDeviceLocked(captured) || !SameLinkLocked(captured))
				{
					return Stale();
				}
				if (manualModeEnabled)
				{
					return new ManualSwitchOutcome(true, "Manual Switch is already on.");
				}
				// A cached true report maps to Active and anything else maps to Unknown; the final
				// gate is decided after the live query.
				var earlyRefusal = EnableRefusalLocked(hardwareLimiterActiveReport == true
					? AutoEnableGate.Active
					: AutoEnableGate.Unknown);
				if (earlyRefusal != EnableRefusal.None)
				{
					return new ManualSwitchOutcome(false, ManualSwitchRules.RefusalText(earlyRefusal));
				}
				if (FirmwareUpdateGate.IsUpdating)
				{
					return new ManualSwitchOutcome(false, FirmwareBusyMessage);
				}
				connection = ble;
				link = connection.ConnectionGeneration;
				capabilities = connection.LinkCapabilities;
			}
			var live = await ReadLiveOutputAsync(connection, link);
			// The hardware limiter is queried only when the link capabilities call for it;
			// otherwise the cached report is used.
			bool? hardwareLimiterAuto = ManualSwitchRules.ShouldQueryAuto(capabilities)
				? await ReadHardwareLimiterAutoAsync(connection, link)
				: hardwareLimiterActiveReport;
			var autoGate = ManualSwitchRules.AutoGateForEnable(capabilities, hardwareLimiterAuto);
			lock (manualGate)
			{
				// The awaits above let other threads change state, so every check is repeated
				// before committing.
				if (!SameSessionLocked(captured) || !IsBoundDeviceLocked(captured) || !SameLinkLocked(captured))
				{
					return Stale();
				}
				if (manualModeEnabled)
				{
					return new ManualSwitchOutcome(true, "Manual Switch is already on.");
				}
				var refusal = EnableRefusalLocked(autoGate);
				if (refusal != EnableRefusal.None)
				{
					return new ManualSwitchOutcome(
						false, ManualSwitchRules.RefusalText(refusal));
				}
				// The generation bump makes the binding used here stale, so a caller must capture
				// again before sending power commands. A null read leaves power unknown and off;
				// only 1 means on.
				manualModeEnabled = true;
				manualPowerKnown = live.HasValue;
				manualPowerOn = live == 1;
				manualGeneration++;
				LoggingHelper.Log("Manual Switch enabled: charge limiting is held", "ControlEngine");
			}
			// These locks are taken one at a time after manualGate is released, never nested with
			// it. They drop pending passthrough work and clear the pending limit cut and the
			// stopped or buffered output flags.
			lock (passthroughGate)
			{
				passthrough.CancelPending();
			}
			lock (stateLock)
			{
				pendingLimitCut = null;
				stoppedOutputForLimit = restoreBufferedOutput = false;
			}
			return new ManualSwitchOutcome(
				true,
				live.HasValue
					? "Manual Switch is on. Charge limiting is disabled."
					: "Manual Switch is on. Charge limiting is disabled. "
					  + "USB power is unknown until the Sysanix reports it.");
		}

		/// <summary>
		/// stillOwner is an optional extra check tested before and after each await. When the bound
		/// link is gone, the mode ends locally with no write.
		/// </summary>
		private async Task<ManualSwitchOutcome> DisableCoreAsync(
			ManualSwitchBinding captured,
			Func<bool> stillOwner)
		{
			BluetoothEngine connection;
			long link;
			lock (manualGate)
			{
				if (!SameSessionLocked(captured) || stillOwner != null && !stillOwner())
				{
					return Stale();
				}
				if (!manualModeEnabled)
				{
					return new ManualSwitchOutcome(true, "Manual Switch is already off.");
				}
				if (!BoundLinkLocked(captured))
				{
					// Nothing was sent and nothing is known; say so plainly
					// instead of claiming a USB power state (PIO20) that can
					// only be wrong or stale here.
					EndManualModeLocked();
					manualPowerKnown = false;
					LoggingHelper.Log(
						"Manual Switch ended without a write: the Sysanix is not connected", "ControlEngine");
					return new ManualSwitchOutcome(
						true,
						"Manual Switch is off. The Sysanix is not connected, so USB power was not changed. "
						+ "Its state is unknown until it reconnects.");
				}
				if (FirmwareUpdateGate.IsUpdating)
				{
					return new ManualSwitchOutcome(false, FirmwareBusyMessage);
				}
				connection = ble;
				link = connection.ConnectionGeneration;
			}
			// SendBoundAsync receives the write guard and ArmFlip(false), which records an
			// expected flip away from charging for this write.
			var offSend = await SendBoundAsync(
				connection,
				link,
				new ManualSwitchCommand("AT+PIO20"),
				() => (stillOwner == null || stillOwner()) && BindingMayWrite(captured),
				() => ArmFlip(false));
			// Only NotWritten counts as a send failure; any other result goes on to the read-back.
			if (offSend == ManualWriteResult.NotWritten)
			{
				return new ManualSwitchOutcome(
					false,
					"Could not send USB power OFF. Manual Switch stays on, so automatic charging "
					+ "does not start while the output may still be on. Try OFF again.");
			}
			if (stillOwner != null && !stillOwner()) return Stale();
			var live = await ReadLiveOutputAsync(connection, link);
			if (stillOwner != null && !stillOwner()) return Stale();
			// Covers a reply of 1 and also no reply (null). The mode stays on, and the read-back
			// is stored only if this session is still in manual mode.
			if (live != 0)
			{
				lock (manualGate)
				{
					if (SameSessionLocked(captured) && manualModeEnabled)
					{
						manualPowerKnown = live.HasValue;
						manualPowerOn = live == 1;
					}
				}
				return new ManualSwitchOutcome(
					false,
					live == 1
						? "The Sysanix still reports USB power ON. Manual Switch stays on. Try OFF again."
						: "Could not confirm that USB power is OFF. Manual Switch stays on. Try OFF again.");
			}
			var reEngaged = false;
			var unhosted = false;
			lock (manualGate)
			{
				// If the engine was disposed, the mode is not ended here and the reply says it was
				// cleared. reEngaged is set only when this call ends the mode.
				unhosted = ControlEngineDisposed;
				if (!unhosted
					&& (stillOwner == null || stillOwner())
					&& SameSessionLocked(captured)
					&& manualModeEnabled)
				{
					EndManualModeLocked();
					manualPowerKnown = true;
					reEngaged = true;
				}
			}
			if (reEngaged)
			{
				// Runs outside manualGate so automatic charging can take over again.
				await TakeChargeAction("manualSwitchEnded", false);
				return new ManualSwitchOutcome(
					true, "Manual Switch is off. USB power is OFF. Charge limiting is back on.");
			}
			// Duplicate OFF: the state was already off. do not claim a restore that
			// never happened on the engine this control was bound to.
			return new ManualSwitchOutcome(
				true,
				unhosted
					? "USB power is OFF. The Sysanix disconnected, so Manual Switch was cleared."
					: "USB power is OFF. Manual Switch was already off.");
		}

		/// <summary>
		/// Requires manual mode to be on for the captured generation and the bound link. Power
		/// commands do not bump the generation, so one binding serves any number of ON and OFF
		/// requests.
		/// </summary>
		private async Task<ManualSwitchOutcome> PowerCoreAsync(
			ManualSwitchBinding captured,
			bool on)
		{
			BluetoothEngine connection;
			long link;
			lock (manualGate)
			{
				if (!SameSessionLocked(captured) || !manualModeEnabled)
				{
					return Stale();
				}
				if (!BoundLinkLocked(captured))
				{
					return new ManualSwitchOutcome(
						false, "The Sysanix is not connected. USB power was not changed.");
				}
				if (FirmwareUpdateGate.IsUpdating)
				{
					return new ManualSwitchOutcome(false, FirmwareBusyMessage);
				}
				connection = ble;
				link = connection.ConnectionGeneration;
			}
			// The AT+LDLN0 result is ignored; only the power command's result decides the outcome.
			if (connection.SupportsChargeDeadline)
			{
				await SendBoundAsync(
					connection,
					link,
					new ManualSwitchCommand("AT+LDLN0"),
					() => BindingMayWrite(captured),
					null);
			}
			var sent = await SendBoundAsync(
				connection,
				link,
				new ManualSwitchCommand(ManualSwitchRules.PowerCommand(on)),
				() => BindingMayWrite(captured),
				() => ArmFlip(on));
			if (sent == ManualWriteResult.NotWritten)
			{
				return new ManualSwitchOutcome(
					false, "The command could not be sent. The shown state is unchanged.");
			}
			var live = await ReadLiveOutputAsync(connection, link);
			lock (manualGate)
			{
				if (!SameSessionLocked(captured) || !manualModeEnabled)
				{
					return new ManualSwitchOutcome(
						false,
						"Manual Switch changed while the command was sent. "
						+ "Reopen Manual Switch to see the current state.");
				}
				manualPowerKnown = live.HasValue;
				manualPowerOn = live == 1;
			}
			if (!live.HasValue)
			{
				return new ManualSwitchOutcome(
					false,
					"Sent, but the Sysanix did not confirm USB power. The state is unknown until it reports.");
			}
			// Success only when the read-back matches the request: 1 for ON, 0 for OFF. For
			// example, ON requested with a read-back of 0 fails with the "reports OFF, not ON"
			// text.
			return live == (on ? 1 : 0)
				? new ManualSwitchOutcome(
					true, on ? "USB power is ON." : "USB power is OFF.")
				: new ManualSwitchOutcome(
					false,
					live == 1
						? "The Sysanix reports USB power is ON, not OFF. The shown state now matches the Sysanix."
						: "The Sysanix reports USB power is OFF, not ON. The shown state now matches the Sysanix.");
		}

		/// <summary>
		/// The armed flip is cleared whether or not it matches, so one armed flip is tested against
		/// at most one state change.
		/// </summary>
		internal bool ConsumeManualSwitchExpectedFlip(PowerState newState)
		{
			var toCharging = newState == PowerState.Charging;
			lock (manualGate)
			{
				var flip = manualExpectedFlip;
				manualExpectedFlip = null;
				if (!ManualSwitchRules.ConsumesFlip(flip, toCharging, DateTime.UtcNow))
				{
					return false;
				}
			}
			LoggingHelper.Log("Manual Switch: OS charging flip is the commanded one, not a plug event", "ControlEngine");
			return true;
		}

		/// <summary>
		/// Ignored unless manual mode is on. Any state other than 1 is stored as off.
		/// </summary>
		internal void ReflectReportedOutput(int state)
		{
			lock (manualGate)
			{
				if (!manualModeEnabled || ControlEngineDisposed)
				{
					return;
				}
				manualPowerKnown = true;
				manualPowerOn = state == 1;
			}
		}

		/// <summary>
		/// manualLifetime is cancelled after the lock is released.
		/// </summary>
		internal void ResetManualSwitchForTeardown()
		{
			lock (manualGate)
			{
				if (manualModeEnabled)
				{
					LoggingHelper.Log("Manual Switch: state cleared on engine teardown", "ControlEngine");
				}
				EndManualModeLocked();
				manualPowerOn = false;
				manualPowerKnown = false;
				manualExpectedFlip = null;
			}
			manualLifetime.Cancel();
		}

		/// <summary>
		/// The new state comes from the link-loss rules. A pending output read is cancelled under
		/// the lock, so a reply from the old link cannot complete it. The property change is raised
		/// even if manual mode was off.
		/// </summary>
		internal void InvalidateManualSwitchForLinkLoss(string origin)
		{
			bool wasEnabled;
			lock (manualGate)
			{
				wasEnabled = manualModeEnabled;
				var state = ManualSwitchLinkLoss.AfterLinkLoss(new ManualModeState(manualModeEnabled, manualPowerOn, manualPowerKnown, manualGeneration, manualExpectedFlip));
				manualModeEnabled = state.ModeEnabled;
				manualPowerOn = state.PowerOn;
				manualPowerKnown = state.PowerKnown;
				manualGeneration = state.Generation;
				manualExpectedFlip = state.Flip;
				// Fail a pending isPressed read now. Its response belongs to a link that is gone.
				var pending = pendingOutputReply;
				pendingOutputReply = null;
				pending?.TrySetCanceled();
			}
			if (wasEnabled)
			{
				LoggingHelper.Log("Manual Switch ended by link loss (" + origin + "); nothing was sent", "ControlEngine");
			}
			NotifyPropertyChanged(ManualSwitchPropertyName);
		}

		/// <summary>
		/// The caller must hold manualGate. The generation bump makes earlier bindings stale;
		/// manualPowerKnown is left for the caller to set.
		/// </summary>
		private void EndManualModeLocked()
		{
			manualModeEnabled = false;
			manualPowerOn = false;
			manualGeneration++;
		}

		private ManualSwitchOutcome Stale()
		{
			return new ManualSwitchOutcome(
				false,
				"This Manual Switch state is out of date. Nothing was sent. "
				+ "Reopen Manual Switch and try again.");
		}

		private ulong LiveDeviceAddress()
		{
			return ble?.currentDeviceAddress ?? 0UL;
		}

		/// <summary>
		/// The binding is for this engine, the engine is not disposed, and the manual generation is
		/// unchanged.
		/// </summary>
		private bool SameSessionLocked(ManualSwitchBinding captured)
		{
			return ReferenceEquals(captured.Engine, this)
			       && !ControlEngineDisposed
			       && captured.Generation == manualGeneration;
		}

		/// <summary>
		/// An address of 0 never matches, so a binding captured with no device is never treated as
		/// bound.
		/// </summary>
		private bool IsBoundDeviceLocked(ManualSwitchBinding captured)
		{
			return captured.Address != 0UL && captured.Address == LiveDeviceAddress();
		}

		private bool BoundLinkLocked(ManualSwitchBinding captured)
		{
			return SameSessionLocked(captured)
			       && IsBoundDeviceLocked(captured)
			       && SameLinkLocked(captured);
		}

		private bool SameLinkLocked(ManualSwitchBinding captured)
		{
			return ble != null && ManualSwitchLinkLoss.SameLink(captured.Link, ble.ConnectionGeneration, ble.IsConnected);
		}

		private EnableRefusal EnableRefusalLocked(AutoEnableGate autoGate)
		{
			return ManualSwitchRules.CanEnable(ble?.IsConnected ?? false, FleetStopActive, autoGate);
		}

		/// <summary>
		/// Takes manualGate itself, so it suits guards that are called from outside the lock.
		/// </summary>
		private bool BindingMayWrite(ManualSwitchBinding captured)
		{
			lock (manualGate)
			{
				return ManualSwitchRules.MayWrite(new WriteCheck(
					ReferenceEquals(captured.Engine, this),
					ControlEngineDisposed,
					ble?.IsConnected ?? false,
					captured.Address,
					LiveDeviceAddress(),
					captured.Generation,
					manualGeneration,
					manualModeEnabled,
					FirmwareUpdateGate.IsUpdating,
					captured.Link,
					ble?.ConnectionGeneration ?? 0L));
			}
		}

		/// <summary>
		/// Combines the current physical charging state with the commanded direction and the UTC
		/// time.
		/// </summary>
		private void ArmFlip(bool toCharging)
		{
			lock (manualGate)
			{
				manualExpectedFlip = ManualSwitchRules.ArmFlip(
					batteryEngine.IsCharging,
					toCharging,
					DateTime.UtcNow);
			}
		}
	}
}
