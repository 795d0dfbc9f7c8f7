/*
 * Stateless decision rules for Manual Switch: which device command to send, what status text to
 * show, whether enabling is allowed, and whether a write or remote command may go through. Callers
 * pass in connection, mode, fleet-stop and limiter facts and act on the result. The flip helpers
 * pair a sent power command with the charging-state change it should cause, so that change can be
 * recognised within FlipWindow.
 */
namespace ZenbeTro.Engines.ManualSwitch;

internal static class ManualSwitchRules
{
    internal const string PowerOnCommand = "AT+PIO21";
    internal const string PowerOffCommand = "AT+PIO20";
    internal const string PowerQueryCommand = "AT+PIO2?";
    internal const string AutoQueryCommand = "AT+AUTO?";
    internal const string StatePropertyName = "ManualSwitchState";
    internal const string StaleMessage =
        "This Manual Switch state is out of date. Nothing was sent. Reopen Manual Switch and try again.";

    internal static bool CardVisible(bool engineRunning)
    {
        return engineRunning;
    }

    internal static string PowerCommand(bool on)
    {
        return (on) ? PowerOnCommand : PowerOffCommand;
    }

    /// <summary>
    /// Shorthand for the case where the power state is known.
    /// </summary>
    internal static string StatusText(bool modeEnabled, bool powerOn)
    {
        return StatusText(modeEnabled, powerOn, powerKnown: true);
    }

    internal static string StatusText(bool modeEnabled, bool powerOn, bool powerKnown)
    {
        if (!modeEnabled)
        {
            return "Disabled";
        }
        if (!powerKnown)
        {
            return "Unknown";
        }
        return (powerOn) ? "ON" : "OFF";
    }

    internal static string DetailText(bool modeEnabled, bool powerOn)
    {
        return DetailText(modeEnabled, powerOn, powerKnown: true);
    }

    internal static string DetailText(bool modeEnabled, bool powerOn, bool powerKnown)
    {
        if (!modeEnabled)
        {
            return "Disabled";
        }
        if (!powerKnown)
        {
            return "Enabled - Power unknown";
        }
        return (powerOn) ? "Enabled - Power ON" : "Enabled - Power OFF";
    }

    /// <summary>
    /// Manual mode yields to an active fleet stop; otherwise it holds automatic control.
    /// </summary>
    internal static ManualPrecedence Precedence(bool modeEnabled, bool fleetStopActive)
    {
        if (!modeEnabled)
        {
            return ManualPrecedence.Inactive;
        }
        return (fleetStopActive) ? ManualPrecedence.FleetYields : ManualPrecedence.HoldAutomatic;
    }

    /// <summary>
    /// Checks run in order and the first failing one is reported, so a disconnected device reports
    /// NotConnected even if a fleet stop is also active.
    /// </summary>
    internal static EnableRefusal CanEnable(bool connected, bool fleetStopActive, AutoEnableGate autoGate)
    {
        if (!connected)
        {
            return EnableRefusal.NotConnected;
        }
        if (fleetStopActive)
        {
            return EnableRefusal.FleetStopped;
        }
        if (autoGate == AutoEnableGate.Active)
        {
            return EnableRefusal.HardwareLimiterActive;
        }
        if (autoGate == AutoEnableGate.Unknown)
        {
            return EnableRefusal.HardwareLimiterUnknown;
        }
        return EnableRefusal.None;
    }

    internal static bool ShouldQueryAuto(long? capabilities)
    {
        // Only a known zero capability skips the query; null still queries.
        return capabilities != 0;
    }

    internal static AutoEnableGate AutoGateForEnable(long? capabilities, bool? autoReport)
    {
        // Zero capabilities means not applicable unless the device itself reported auto on;
        // capabilities 0 with autoReport true falls through to Active.
        if (capabilities == 0 && autoReport != true)
        {
            return AutoEnableGate.NotApplicable;
        }
        if (autoReport is null)
        {
            return AutoEnableGate.Unknown;
        }
        return (autoReport == false) ? AutoEnableGate.Clear : AutoEnableGate.Active;
    }

    internal static bool InvalidatesForLiveAuto(bool modeEnabled, bool autoActive)
    {
        return modeEnabled && autoActive;
    }

    internal static string RefusalText(EnableRefusal refusal)
    {
        return refusal switch
        {
            EnableRefusal.NotConnected => "Connect your Sysanix to turn on Manual Switch.",
            EnableRefusal.FleetStopped => "Fleet has stopped charging on this laptop. Resume it in Fleet first.",
            EnableRefusal.HardwareLimiterActive => "The hardware limiter is on for this device. Turn it off in Hardware Mode first.",
            EnableRefusal.HardwareLimiterUnknown => "Could not confirm the hardware limiter is off for this device. Check Hardware Mode, then try again.",
            _ => string.Empty,
        };
    }

    internal static bool MayWrite(WriteCheck check)
    {
        // Every condition must hold: the engine, address and link captured when the action began
        // must still be the live ones, and the generation must be unchanged. Manual mode must also
        // be on, with no firmware update running.
        return check.EngineIsCaptured
            && !check.Disposed
            && check.Connected
            && check.CapturedAddress != 0
            && check.CapturedAddress == check.LiveAddress
            && ManualSwitchLinkLoss.SameLink(
                check.CapturedLink, check.LiveLink, check.Connected)
            && check.CapturedGeneration == check.CurrentGeneration
            && check.ModeEnabled
            && !check.FirmwareUpdating;
    }

    internal static bool MayApplyRemoteCommand(ManualSwitchSnapshot manual, ulong currentAddress)
    {
        // Remote commands apply only while manual mode is off and the snapshot belongs to the
        // current nonzero address.
        return currentAddress != 0 && !manual.ModeEnabled && manual.Address == currentAddress;
    }

    internal static ExpectedFlip? ArmFlip(
        bool currentlyCharging, bool toCharging, System.DateTime sentAtUtc)
    {
        // No state change is expected, so there is nothing to wait for.
        if (currentlyCharging == toCharging)
        {
            return null;
        }
        return new ExpectedFlip(toCharging, sentAtUtc);
    }

    internal static bool ConsumesFlip(
        ExpectedFlip? armed, bool newIsCharging, System.DateTime nowUtc)
    {
        // The window is strict: a flip sent at time t is consumed by a matching change at t+44 s
        // but not at t+45 s.
        return armed is { } flip
            && flip.ToCharging == newIsCharging
            && nowUtc - flip.SentAtUtc < FlipWindow;
    }

    internal static readonly System.TimeSpan FlipWindow = System.TimeSpan.FromSeconds(45);
}
