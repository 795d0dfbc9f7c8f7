using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ZenbeTro.Dialogs;
using ZenbeTro.Engines;
using ZenbeTro.Engines.ManualSwitch;
using ZenbeTro.Engines.Scheduler;
using ZenbeTro.Services.Firmware;

namespace ZenbeTro.Services.Fleet;

// Connects this PC to Fleet: pairing, status polling and applying Fleet's commands.
//
// Contract:
//   * No Fleet call ever fires without a deliberate pair action first. We never create
//     an account for anyone.
//   * A Fleet decision is only ever applied while this PC is fully connected to its Sysanix. Anything else
//     becomes "retry later".
//   * While the Manual Switch is on, Fleet changes are held.
internal sealed class FleetController : IDisposable
{
    internal const string NotConnectedStatus = "Fleet is not connected.";
    private const string CredentialNotRemovedStatus = "This PC was unlinked, but its saved Fleet credential could not be deleted. Restart Sysanix to finish removing it.";
    internal const string ManualHoldStatus = "Manual Switch is on for this PC. Fleet changes are held until it is turned off.";

    // The numeric address of the Sysanix that Fleet stopped with an explicit 0% limit
    // (zero means none). It is process-local and resets on every launch. While that
    // device is connected and the stop is confirmed, Fleet is shown a zero charge limit.
    internal static ulong StoppedAddress { get; private set; }

    internal static FleetController Instance { get; } = new();

    // Raised when there is something a visible window should redraw: status, link, or the schedule Fleet set.
    internal event Action? Changed;

    // Raised only when the link itself changes (paired or unlinked), so the window is not rebuilt on every
    // redraw and no unchanged text field is rewritten on a schedule.
    internal event Action? LinkChanged;

    // Raised only when the dot's grouping changes, so the hidden drawer's controls
    // are not rebuilt every few seconds while charging and every 30s otherwise.
    internal event Action? SummaryChanged;

    internal bool IsLinked => session.IsLinked;
    internal string? LinkedName => session.Link?.Name;

    // The current device summary for the tray's connected/needs-attention dot (null until loaded).
    internal FleetSummaryCounts? Summary => session.Summary;

    internal string Status { get; private set; } = NotConnectedStatus;

    private readonly FleetLinkSession session = new(new FleetClient(), null);
    private readonly CancellationTokenSource lifetime = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly VariablesSingleton vars = VariablesSingleton.Instance;

    private bool started;
    private bool disposed;
    private int failures;

    // A generation is allowed one Status request.
    private int? refreshingGeneration;
    private string? lastApplied;
    private DateTime appliedAt;

    // Fleet controls only the current connected Sysanix. Link state, schedule rows
    // and the remembered local stop are paired with their numeric device identity.
    private string? lastSchedule;
    private FleetPollTarget<ControlEngine, BluetoothEngine>? lastPollTarget;

    private FleetController()
    {
        timer.Tick += async (_, _) => await Refresh();
    }

    // Called once at startup. A Fleet outage at startup must never prevent Sysanix from starting, nor
    // does an offline Sysanix prevent opening the app; Start only loads local data and begins polling.
    internal async Task Start()
    {
        if (started || disposed) return;
        started = true;
        try
        {
            // LoadAsync returning false, or Dispose arriving during the load, ends startup without
            // a status change or a poll.
            if (!await session.LoadAsync() || disposed) return;
            if (IsLinked) LinkChanged?.Invoke();
            SetStatus(IsLinked
                ? $"Linked to Fleet as {session.Link!.Name}."
                : NotConnectedStatus);
            await Refresh();
        }
        catch (Exception)
        {
            // A corrupt or partially-written link file is recoverable by pairing again.
            // Starting Sysanix must not depend on a clean exit from the previous run.
            SetStatus("The saved Fleet link could not be opened. Enter a new pairing code.");
        }
    }

    internal async Task Pair(string code, Uri? api = null)
    {
        // Deep links can come from hostile webpages. Never put their bearer token on an arbitrary
        // host; only the configured API is accepted.
        if (api is not null && !FleetEndpoints.SameApi(api, FleetEndpoints.Configured))
            throw new FleetException("That doesn't look like a Sysanix pairing code.", false);

        if (!await session.PairAsync(code, lifetime.Token, api))
            return;

        LinkChanged?.Invoke();
        failures = 0;
        SetStatus($"Linked to Fleet as {session.Link!.Name}.");
        await Refresh();
        RefreshSummary(force: false);
    }

    // Replace a link with one initiated from a web start page. The caller is
    // responsible for showing explicit consent.
    internal async Task<bool> PairFromLink(FleetPairProposal proposal)
    {
        if (disposed || lifetime.IsCancellationRequested) return false;
        bool replacing = session.IsLinked;
        if (!await session.PairAsync(proposal.Token, lifetime.Token, proposal.Destination, replace: true))
            return false;

        LinkChanged?.Invoke();
        failures = 0;
        lastApplied = lastSchedule = null;
        // The stop is read before it is cleared, because clearing it only matters when a stop was
        // in force. The engine must then resume charging under the new link.
        ulong remote = StoppedAddress;
        ClearStop();
        SetStatus($"Linked to Fleet as {session.Link!.Name}.");
        if (replacing) SummaryChanged?.Invoke();
        if (remote != 0 && App.ControlEngine?.IsRunning == true)
            await App.ControlEngine.TakeChargeAction("Fleet pairing");
        await Refresh();
        RefreshSummary(force: false);
        return true;
    }

    internal Task Unlink()
    {
        return Teardown(NotConnectedStatus);
    }

    private async Task Teardown(string status)
    {
        bool hadSummary = session.Summary is not null;
        // Detach reports whether the saved credential was deleted. If it wasn't, the status says a
        // restart is needed instead of the requested text.
        bool credentialDeleted = session.Detach();
        LinkChanged?.Invoke();
        timer.Stop();
        lastApplied = lastSchedule = null;
        ulong remote = StoppedAddress;
        // Unlinking ends a Fleet stop; if one was in force, the running engine re-evaluates charging.
        ClearStop();
        SetStatus(credentialDeleted ? status : CredentialNotRemovedStatus);
        if (hadSummary) SummaryChanged?.Invoke();
        if (remote != 0 && App.ControlEngine?.IsRunning == true)
            await App.ControlEngine.TakeChargeAction("Fleet unlink");
    }

    private async Task OnRevoked(int captured, string message)
    {
        if (!session.IsCurrent(captured)) return;
        await Teardown(message);
    }

    // A local action for the stopped device ends Fleet's stop.
    private static void ClearStop() => StoppedAddress = 0;
    internal static bool ClearStopForDevice(ulong address)
    {
        if (address == 0 || StoppedAddress != address) return false;
        ClearStop();
        return true;
    }

    private static bool CarriesSchedule(JsonElement result)
        => result.TryGetProperty("desired_schedule", out JsonElement schedule)
           && schedule.ValueKind == JsonValueKind.Array;
    private static bool CarriesCommand(JsonElement result)
        => CarriesSchedule(result)
           || result.TryGetProperty("desired_settings", out JsonElement s) && s.ValueKind == JsonValueKind.Object
           || result.TryGetProperty("desired_limit", out JsonElement l) && l.ValueKind == JsonValueKind.Number;

    // Create a short-lived dashboard session and return its URL. Without a link the plain
    // dashboard URL is returned.
    internal async Task<Uri> DashboardUrl(CancellationToken cancellation)
    {
        if (!session.IsLinked) return FleetDashboardSession.DashboardUrl(null);
        int captured = session.Generation;
        try
        {
            string? dashboardSession = await session.CreateDashboardSessionAsync(cancellation);
            // A URL created for a link that was replaced during the request would open the wrong
            // fleet's dashboard, so it is refused.
            if (!session.IsCurrent(captured))
                throw new FleetException("The Fleet link changed. Try again to open the current dashboard.");
            return FleetDashboardSession.DashboardUrl(dashboardSession);
        }
        catch (FleetException exception) when (exception.Revoked && session.IsCurrent(captured))
        {
            await OnRevoked(captured, exception.Message);
            throw;
        }
    }

    internal Task<bool> RefreshNow() => Refresh();

    // Fetch Fleet's device summary for the tray dot. Force is passed to the session so it may
    // bypass its summary throttling; a failed request leaves the last known dot in place.
    internal async Task RefreshSummary(bool force = false)
    {
        // Never wait for a slow device-summary request while shutting down or relaunching.
        if (lifetime.IsCancellationRequested) return;
        // TryBeginSummary and EndSummary bracket the request, so only one summary fetch runs at a
        // time. EndSummary always runs, even on failure.
        if (!session.TryBeginSummary(force)) return;
        int captured = session.Generation;
        try
        {
            var summary = await session.DeviceSummaryAsync(lifetime.Token);
            if (session.CompleteSummary(captured, summary))
                SummaryChanged?.Invoke();
        }
        catch (FleetException exception) when (exception.Revoked)
        {
            await OnRevoked(captured, exception.Message);
        }
        catch (Exception)
        {
            // A grouping request is supplemental. Keep the last known dot.
        }
        finally
        {
            session.EndSummary(captured);
        }
    }

    /// <summary>
    /// Refresh runs from the timer, from Start, after pairing and from RefreshNow. It returns true
    /// only when a Status reply arrived for the link generation it started with. Then it re-arms
    /// the timer itself, so callers never start the timer.
    /// </summary>
    private async Task<bool> Refresh()
    {
        int captured = session.Generation;
        // The refreshingGeneration check stops a second poll for the same link generation while
        // one is awaiting. A new pairing bumps the generation, so that link can poll right away
        // instead of waiting for the old request.
        if (session.StatusInFlight || !session.IsLinked
            || lifetime.IsCancellationRequested || refreshingGeneration == captured)
            return false;

        refreshingGeneration = captured;
        timer.Stop();
        var next = TimeSpan.FromSeconds(30);
        try
        {
            var target = CapturePollTarget();
            // When the connected Sysanix, its link generation or its Manual Switch generation
            // changes, or when no device qualifies, the remembered signatures are dropped. A
            // command already applied to one device is then applied again to the next one, and not
            // skipped as a duplicate.
            if (target is not { } current || !current.Matches(lastPollTarget))
            {
                lastApplied = lastSchedule = null;
            }
            lastPollTarget = target;
            JsonElement result = await session.StatusAsync(Snapshot(target), lifetime.Token);
            // The link may have been replaced or removed while the request was in flight. A reply
            // for an old generation must not touch the status or device, and it must not re-arm
            // the timer.
            if (!session.IsCurrent(captured)) return false;
            failures = 0;
            SetStatus($"Linked to Fleet as {session.Link!.Name}.");

            // Upload any charge/discharge intervals the connected Sysanix saved while it was offline.
            // Strictly best-effort recovery: never fails the poll.
            _ = UploadChargeHistory();

            // Fleet's answer is only applied to the Sysanix this poll was captured for.
            bool movedNext = target is { } applyTarget
                             && await Apply(result, captured, applyTarget);
            // After Fleet's answer changed something, the next poll comes in 5 seconds, so Fleet
            // soon sees the new limit, settings or schedule reported back.
            if (movedNext) next = TimeSpan.FromSeconds(5);
            return true;
        }
        catch (FleetException exception) when (exception.Revoked)
        {
            await OnRevoked(captured, exception.Message);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // Unlinking/quitting cancelled the in-flight request.
            // This is neither a revocation nor a network failure to report.
        }
        catch (Exception)
        {
            // A failure that belongs to a link that no longer exists is not counted, so it cannot
            // lengthen the backoff of the new link.
            if (!session.IsCurrent(captured)) return false;
            // A transient network/API failure. Keep retrying, drop toward a 5-minute ceiling (30s ×
            // failures, capped at 5 min) rather than pounding a struggling API.
            failures++;
            // For example, 3 failures in a row give 90 s, and 10 or more stay at 300 s. One
            // success resets failures to 0.
            next = TimeSpan.FromSeconds(Math.Min(300, 30 * failures));
            SetStatus("Fleet is temporarily unavailable. Retrying automatically.");
        }
        finally
        {
            // Only the generation that claimed the guard releases it, so a newer poll's claim is
            // never cleared by an older poll that finishes late.
            if (refreshingGeneration == captured) refreshingGeneration = null;
            if (session.IsCurrent(captured) && session.IsLinked && !lifetime.IsCancellationRequested)
            {
                timer.Interval = next;
                timer.Start();
            }
        }
        return false;
    }

    private async Task UploadChargeHistory()
    {
        try { await session.UploadChargeEventsAsync(lifetime.Token); }
        catch (Exception) { /* offline — quiet */ }
    }

    // Fleet telemetry and actions use the app's Bluetooth link to its connected
    // Sysanix. Snapshot a consistent target so disconnect/restart cannot move an
    // address or generation between Fleet's status and the later reply.
    private FleetPollTarget<ControlEngine, BluetoothEngine>? CapturePollTarget()
    {
        ControlEngine? engine = App.ControlEngine;
        var connection = App.BluetoothEngine;
        ulong address = App.GetCurrentDeviceAddressAsULong();
        long generation = connection?.ConnectionGeneration ?? 0;
        // Every condition here must hold, or Fleet sees this PC as not connected and nothing is
        // applied. An address of 0 means no device. The settings in use must belong to the same
        // address, or a remote command would be written into another Sysanix's settings.
        if (address == 0
            || engine?.AcceptsFleetCommands != true
            || connection?.IsCurrentLink(address, generation) != true
            || connection.Disconnecting
            || vars.isSuspended
            || FirmwareUpdateGate.IsUpdating
            || vars.settings is not { } settings
            || settings.DeviceAddress != address) return null;

        return new FleetPollTarget<ControlEngine, BluetoothEngine>(
            engine,
            connection,
            address,
            generation,
            engine.ManualSwitchState().Generation);
    }

    // What Fleet is shown about this PC. Runtime and connected-device fields are omitted
    // unless their authorities were both captured for the same address and generation.
    private Dictionary<string, object?> Snapshot(FleetPollTarget<ControlEngine, BluetoothEngine>? target)
    {
        var battery = BatteryEngine.ReadSnapshot();
        bool connected = target is not null;
        var snapshot = new Dictionary<string, object?>
        {
            ["platform"] = "windows",
            ["app_version"] = FleetClient.Version,
            ["capabilities"] = FleetClient.Capabilities,
            ["connected"] = connected,
            // Fleet treats a missing reading as a missing reading, not as 0%, so idle charging
            // and a connection with nothing readable yet are both rendered honestly.
            ["watts"] = null, ["charge_limit"] = null,
        };
        if (battery.ObservedPercent is { } level) snapshot["battery_level"] = level;
        if (battery.ObservedCharging is { } isCharging) snapshot["charging"] = isCharging;
        if (battery.ObservedExternalPower is { } isPlugged) snapshot["plugged"] = isPlugged;

        // Stored device info comes first. Live values from the current link then override it key
        // by key, but only when a target exists.
        var device = App.JsonSettingsManager?.ReadFleetDeviceInfo(target?.Address) ?? new();
        if (target is { } deviceTarget)
        {
            foreach (var (key, value) in deviceTarget.Connection.ReadFleetDeviceInfo(
                         deviceTarget.Address, deviceTarget.LinkGeneration))
                device[key] = value;
        }
        FleetDeviceInfo.AddFields(snapshot, device);

        if (target is not { } current) return snapshot;

        // Any Fleet-controlled reading needs fresh runtime, connection and local
        // setting authorities to be the same current Sysanix.
        var bluetoothSnapshot = current.Connection.GetCurrentPowerReading();
        // A power reading is reported only when it comes from the same address and link generation
        // and is still fresh within the heartbeat interval. Otherwise watts stays null and volts
        // and amps are left out, so a stale or foreign reading is never shown.
        if (bluetoothSnapshot is not null
            && bluetoothSnapshot.Address == current.Address
            && bluetoothSnapshot.Generation == current.LinkGeneration
            && bluetoothSnapshot.IsFreshAt(DateTime.UtcNow, current.Connection.HeartbeatIntervalSeconds))
        {
            snapshot["watts"] = bluetoothSnapshot.Watts;
            snapshot["volts"] = bluetoothSnapshot.Volts;
            snapshot["amps"] = bluetoothSnapshot.Amps;
        }

        snapshot["sysanix_name"] = vars.settings!.DeviceName;

        // Never publish the limit, settings or schedule while the manual switch is on.
        if (!ManualSwitchRules.MayApplyRemoteCommand(current.Engine.ManualSwitchState(), current.Address)) return snapshot;

        int? limit = vars.settings!.ChargeLimit;
        // The remembered stop reports 0 only when the pause is confirmed by the charging state and
        // the engine's output. Until then it reports null and not the saved limit, so Fleet never
        // sees a figure the device isn't keeping.
        if (StoppedAddress == current.Address)
            limit = ChargingStatusPresentation.IsFleetStopConfirmed(
                battery.ObservedCharging,
                current.Engine.FleetStopOutputPaused(current.LinkGeneration))
                ? 0
                : null;

        snapshot["charge_limit"] = limit;
        var settings = new Dictionary<string, object?>
        {
            ["allowed_charge_drop"] = vars.settings!.AllowedChargeDrop,
            ["charging_scheduler_enabled"] = vars.settings!.ChargingSchedulerEnabled,
            ["buffered_discharge_while_paused"] = vars.settings!.BufferedDischargeWhilePaused,
        };
        if (limit is { } reportedLimit) settings["charge_limit"] = reportedLimit;
        snapshot["settings"] = settings;
        var schedule = ReadWeek(vars.settings!);
        if (schedule is not null) snapshot["schedule"] = schedule;
        return snapshot;
    }

    private async Task<bool> Apply(JsonElement result, int captured,
        FleetPollTarget<ControlEngine, BluetoothEngine> target)
    {
        var engine = target.Engine;
        ulong address = target.Address;
        // Only act while nothing local could be overwritten: the schedule is not being edited,
        // nothing holds the mouse and no dialog other than Fleet's own is open.
        bool Current() => session.IsCurrent(captured) && target.Matches(CapturePollTarget())
                          && (Application.Current.MainWindow as MainWindow)?.IsEditingChargeSchedule != true
                          && Mouse.Captured is null
                          && !Application.Current.Windows.OfType<Window>().Any(window =>
                              window.IsVisible && window != Application.Current.MainWindow
                              && window is not (FleetWindow or FleetDashboardWindow));
        if (!Current()) return false;

        // While the manual switch holds this Sysanix nothing remote applies. Forget what was
        // applied so the same command is applied again once the switch is released.
        if (!ManualSwitchRules.MayApplyRemoteCommand(engine.ManualSwitchState(), address))
        {
            lastApplied = lastSchedule = null;
            if (CarriesCommand(result)) SetStatus(ManualHoldStatus);
            return false;
        }

        bool changed = false;

        // A Fleet setting command is authoritative. It is the intended vehicle for a safe zero limit.
        if (result.TryGetProperty("desired_settings", out JsonElement settingsCommand)
            && settingsCommand.ValueKind == JsonValueKind.Object)
        {
            var signature = settingsCommand.GetRawText();
            // The same signature is applied again after 60 s even if unchanged. A local edit that
            // moved the setting away is then brought back to Fleet's value, but not on every poll.
            if (signature != lastApplied || DateTime.UtcNow - appliedAt > TimeSpan.FromSeconds(60))
            {
                bool applied = await TryApplySettingsAsync(
                    settingsCommand, address, engine, Current);
                if (!Current()) return false;
                // The signature is recorded only after a successful apply. A command that failed
                // or was held is retried on the next poll.
                if (applied) { lastApplied = signature; appliedAt = DateTime.UtcNow; changed = true; }
            }
        }
        else if (result.TryGetProperty("desired_limit", out JsonElement commanded)
                 && commanded.ValueKind == JsonValueKind.Number
                 && commanded.TryGetInt32(out int desiredLimit)
                 && IsLimit(desiredLimit))
        {
            // Apply each change exactly once. Comparing the signature against the last value we APPLIED (not
            // merely last received) means a newly-edited value is still picked up within the next ~30s poll.
            var signature = commanded.GetRawText();
            if (signature != lastApplied || DateTime.UtcNow - appliedAt > TimeSpan.FromSeconds(60))
            {
                // A bare desired_limit takes the same path as a settings command holding only
                // charge_limit, so both follow the same zero-limit and hardware-limiter rules.
                var settings = JsonSerializer.SerializeToElement(
                    new Dictionary<string, int> { ["charge_limit"] = desiredLimit });
                bool applied = await TryApplySettingsAsync(
                    settings, address, engine, Current);
                if (!Current()) return false;
                if (applied) { lastApplied = signature; appliedAt = DateTime.UtcNow; changed = true; }
            }
        }
        else
        {
            // With no limit command in the reply, the same value sent again later counts as new
            // and is applied.
            lastApplied = null;     // a fresh command on the next real change is applied
        }

        if (!Current()) return changed;

        // The switch is checked again here, against the address connected now, because applying
        // settings awaited and the switch may have been turned on in the meantime.
        if (!ManualSwitchRules.MayApplyRemoteCommand(
                engine.ManualSwitchState(),
                App.GetCurrentDeviceAddressAsULong()))
        {
            lastSchedule = null;
            if (CarriesSchedule(result)) SetStatus(ManualHoldStatus);
            return changed;
        }

        // Schedules only go to the running engine, and never during a firmware update.
        if (ReferenceEquals(engine, App.ControlEngine) && engine.IsRunning
            && !FirmwareUpdateGate.IsUpdating
            && result.TryGetProperty("desired_schedule", out JsonElement desiredSchedule)
            && desiredSchedule.ValueKind == JsonValueKind.Array)
        {
            var signature = desiredSchedule.GetRawText();
            // A schedule is replaced only when the local week can be shown to Fleet (ReadWeek is
            // not null). A local week with several active blocks or one-time blocks is never
            // overwritten by Fleet's single-block-per-day form.
            if (signature != lastSchedule && ReadWeek(vars.settings!) is not null
                && TryParseWeek(desiredSchedule, out var newWeek))
            {
                // Same apply-then-notify pattern as the settings above: the schedule is only told
                // about the new value after it is durably saved.
                var current = vars.settings!;
                var old = current.WeekScheduleArray;
                current.WeekScheduleArray = newWeek!;
                // If saving fails, the in-memory week is put back, so memory never holds a
                // schedule that is not on disk.
                if (!App.SettingsManager.TrySaveSettings(current))
                {
                    current.WeekScheduleArray = old;
                    return changed;
                }
                await ApplyLocalChange(engine, bufferedChanged: false);
                // The schedule is marked as applied only if the target still matches after the
                // engine acted. Otherwise it is written again on the next poll.
                if (Current()) lastSchedule = signature;
                changed = true;
            }
        }
        else lastSchedule = null;

        return changed;
    }

    // Apply a Fleet settings command atomically. Only supplied fields move. An explicit zero
    // enters the app's local-stop path, while explicit limits first leave hardware limiting;
    // a limiter that stays active keeps the retry pending.
    private async Task<bool> TryApplySettingsAsync(JsonElement desired, ulong address,
        ControlEngine engine, Func<bool> canApply)
    {
        if (desired.ValueKind != JsonValueKind.Object) return false;

        int? limit = null;
        int? allowedDrop = null;
        bool? bufferedDischarge = null;
        bool? schedulerEnabled = null;
        foreach (var property in desired.EnumerateObject())
        {
            if (property.Name == "charge_limit"
                && property.Value.ValueKind == JsonValueKind.Number
                && property.Value.TryGetInt32(out int commandedLimit) && IsLimit(commandedLimit))
            {
                limit = commandedLimit;
            }
            else if (property.Name == "allowed_charge_drop"
                     && property.Value.ValueKind == JsonValueKind.Number
                     && property.Value.TryGetInt32(out int commandedDrop) && commandedDrop >= Settings.AllowedChargeDropPolicy.ControlFloor && commandedDrop <= Settings.AllowedChargeDropPolicy.Ceiling)
            {
                allowedDrop = commandedDrop;
            }
            else if (property.Name == "buffered_discharge_while_paused"
                     && property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                bufferedDischarge = property.Value.GetBoolean();
            }
            else if (property.Name == "charging_scheduler_enabled"
                     && property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                schedulerEnabled = property.Value.GetBoolean();
            }
            else
            {
                // Any unknown field, or a known one with a bad type or out of range, rejects the
                // whole command, so a partly understood command never moves only some settings.
                return false;
            }
        }

        if (limit is null && allowedDrop is null && bufferedDischarge is null && schedulerEnabled is null) return false;
        // A commanded allowed drop must stay below the Charge Limit it will be used with.
        int effectiveLimit = limit is > 0 ? limit.Value : vars.settings!.ChargeLimit;
        if (allowedDrop >= effectiveLimit) return false;

        if (limit is not null && engine.HardwareLimiterActiveReport == true)
        {
            await engine.ExitHardwareLimiterForExplicitLimitAsync("Fleet", requestStillApplies: canApply);
            // The engine's report must say plainly that the limiter is off. A null report counts
            // as still active, so the command stays pending and is retried.
            if (engine.HardwareLimiterActiveReport != false) return false;
        }

        if (!canApply() || !ManualSwitchRules.MayApplyRemoteCommand(engine.ManualSwitchState(), address)) return false;

        // The last check immediately precedes Save.
        var current = vars.settings!;
        if (current.DeviceAddress != address) return false;
        // The old values are kept so that a failed save leaves both memory and disk unchanged.
        var previous = (current.ChargeLimit, current.AllowedChargeDrop,
            current.ChargingSchedulerEnabled, current.BufferedDischargeWhilePaused);
        if (limit is > 0)
        {
            current.ChargeLimit = limit.Value;
            // A positive limit turns the charging scheduler off unless the command sets it
            // explicitly, because a schedule would otherwise replace the commanded limit.
            schedulerEnabled ??= false;
        }
        if (allowedDrop is not null) current.AllowedChargeDrop = allowedDrop.Value;
        if (schedulerEnabled is not null) current.ChargingSchedulerEnabled = schedulerEnabled.Value;
        if (bufferedDischarge is not null) current.BufferedDischargeWhilePaused = bufferedDischarge.Value;

        if (!App.SettingsManager.TrySaveSettings(current))
        {
            (current.ChargeLimit, current.AllowedChargeDrop,
                current.ChargingSchedulerEnabled, current.BufferedDischargeWhilePaused) = previous;
            return false;
        }

        // Only an exact remote Stop establishes the remembered stop.
        if (limit == 0) StoppedAddress = address;

        // Durable and authoritative. A later scheduler decision may still replace it legitimately.
        if (limit is > 0)
        {
            ClearStopForDevice(address);
            App.JsonSettingsManager.Settings.ChargingLimit = limit.Value;
            ZenbeTro.Settings.Settings.Default.ChargingLimit = limit.Value;
        }
        if (allowedDrop is not null)
            App.JsonSettingsManager.Settings.AllowedChargeDrop = allowedDrop.Value;
        if (bufferedDischarge is not null)
        {
            App.JsonSettingsManager.Settings.BufferedDischargeWhilePaused = bufferedDischarge.Value;
            ZenbeTro.Settings.Settings.Default.BufferedDischargeWhilePaused = bufferedDischarge.Value;
        }
        App.JsonSettingsManager.Save();

        // Re-evaluate with the new value. The buffered-discharge path is only taken when that
        // setting actually changed.
        await ApplyLocalChange(engine, current.BufferedDischargeWhilePaused != previous.Item4);
        // A zero command counts as applied only if the stop for this address is still recorded
        // after the engine re-evaluates. If a local action cleared it, the command is retried.
        return canApply() && (limit != 0 || StoppedAddress == address);
    }

    // The same evaluation every native UI uses: check the scheduler, redraw, then let the
    // engine act on the new settings.
    private async Task ApplyLocalChange(ControlEngine engine, bool bufferedChanged)
    {
        App.SchedulerEngine?.CheckScheduler(forcedStart: false, updated: true, origin: "Fleet");
        Changed?.Invoke();
        if (bufferedChanged) await engine.ApplyBufferedDischargeSetting();
        else await engine.TakeChargeAction("Fleet");
    }

    /// <summary>
    /// Valid limits are 0, meaning stop, or 50 to 100. For example, 49 and 101 are both rejected.
    /// </summary>
    private static bool IsLimit(int value) => value == 0 || value is >= 50 and <= 100;

    // Fleet numbers days 1...7; the local week array is indexed 0...6, so Fleet's day 7 is index 0.
    private static object[]? ReadWeek(DeviceSettingsStructure settings)
    {
        var week = settings.WeekScheduleArray;
        if (week is not { Length: 7 }) return null;
        var result = new object[7];
        for (int fleetDay = 1; fleetDay <= 7; fleetDay++)
        {
            // Fleet day 7 maps to index 0 and days 1 to 6 map to the same index. For example,
            // Fleet day 3 reads week[3] and day 7 reads week[0].
            var entries = week[fleetDay % 7]?.Where(item => item.Active).ToArray() ?? Array.Empty<DeviceSettingsStructure.ScheduleTimeStructure>();
            if (entries.Length > 1 || entries.Any(item => item.OneTime)) return null;
            // An inactive day still reports its first valid row, so Fleet keeps that day's times
            // with repeats false.
            var entry = entries.FirstOrDefault()
                        ?? week[fleetDay % 7]?.FirstOrDefault(
                            row => ScheduleTimeRules.IsValidTime(row.Hour, row.Minute));
            // A day with no row at all reports the current charge limit as hold and 90 as top-up.
            int hold = entry?.BaseLimit ?? settings.ChargeLimit;
            int topup = entry?.TopupLevel ?? 90;
            // An active block that does not top up above its hold level cannot be shown to Fleet.
            if (entries.Length == 1 && topup <= hold) return null;
            result[fleetDay - 1] = new
            {
                day = fleetDay, repeats = entries.Length == 1,
                // A missing row is reported as midnight.
                hour = Math.Max(0, entry?.Hour ?? 0), minute = Math.Max(0, entry?.Minute ?? 0),
                hold_level = hold, topup_level = topup,
            };
        }
        return result;
    }

    private static bool TryParseWeek(JsonElement schedule, out List<DeviceSettingsStructure.ScheduleTimeStructure>[]? week)
    {
        week = new List<DeviceSettingsStructure.ScheduleTimeStructure>[7];
        // Exactly seven objects are needed, and each day from 1 to 7 may appear only once.
        // Together these mean every day is present.
        if (schedule.GetArrayLength() != 7) return false;
        foreach (var entry in schedule.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object) return false;
            if (!ReadInt(entry, "day", 1, 7, out int fleetDay) || week[fleetDay % 7] is not null) return false;
            if (!ReadInt(entry, "hour", 0, 23, out int hour) || !ReadInt(entry, "minute", 0, 59, out int minute)
                || !ReadInt(entry, "hold_level", 0, 100, out int hold)
                || !ReadInt(entry, "topup_level", 0, 100, out int topup)
                || !entry.TryGetProperty("active", out var active)
                || active.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
            if (active.GetBoolean() && topup <= hold) return false;
            // Each day becomes exactly one row, so any extra local rows for that day are replaced.
            week[fleetDay % 7] = new() { new() { Day = fleetDay % 7, Hour = hour, Minute = minute, BaseLimit = hold, TopupLevel = topup, Active = active.GetBoolean() } };
        }
        return true;
    }
    private static bool ReadInt(JsonElement row, string name, int min, int max, out int result)
    {
        result = 0;
        return row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
               && value.TryGetInt32(out result) && result >= min && result <= max;
    }

    private void SetStatus(string status)
    {
        // Changed is raised only when the text actually differs, so repeated polls don't redraw
        // the window.
        if (status == Status) return;
        Status = status;
        Changed?.Invoke();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        timer.Stop();
        // Cancelling first makes in-flight requests end as cancellations before the session and
        // token source are disposed, and the finally block in Refresh then does not re-arm the
        // timer.
        lifetime.Cancel();
        session.Dispose();
        lifetime.Dispose();
    }
}
