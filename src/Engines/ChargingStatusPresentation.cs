/*
 * Builds the control-loop status strings and turns them back into a title, subtitle, tint and
 * glyph for the charging slot. A newline separates title from subtitle. FromText matches the title
 * by case-insensitive prefix, takes the first match and falls back to a generic Status card.
 * WithPauseDetails then rewrites a parsed "Charging paused" card using the battery level, targets
 * and next schedule slot.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace ZenbeTro.Engines;

/// <summary>Exact observable copy and emphasis for the desktop charging value slot.</summary>
sealed record ChargingStatusPresentation(
    string Title,
    string Subtitle,
    ChargingStatusTint Tint,
    string Glyph)
{
    internal const string PowerGlyph = "\uE7E8";
    internal const string WaitGlyph = "\uE916";
    internal const string PauseGlyph = "\uE769";
    internal const string BoltGlyph = "\uE945";
    internal const string BulbGlyph = "\uEA80";
    internal const string InfoGlyph = "\uE946";
    internal const string ReconnectingMessage = "Reconnecting…\nWaiting for Sysanix";
    internal const string FleetStopPending = "Stopping charging via Fleet";
    internal const string FleetStopConfirmed = "Charging stopped by Fleet";

    /// <summary>Fleet stops remain pending until port control and a verified pause agree.</summary>
    internal static bool IsFleetStopConfirmed(bool? batteryCharging, bool outputPaused)
        => batteryCharging == false && outputPaused;

    /// <summary>
    /// The pending text's first line equals FleetStopPending, so it shows violet with the wait
    /// glyph. It stays pending until charging is reported false (null is not enough) and the output
    /// pause is confirmed.
    /// </summary>
    internal static string FleetStopMessage(bool? batteryCharging, bool outputPaused)
        => IsFleetStopConfirmed(batteryCharging, outputPaused)
            ? FleetStopConfirmed
            : "Stopping charging via Fleet\nWaiting for the charging pause";

    /// <summary>The status text while connected; otherwise the reconnecting or disconnected message.</summary>
    internal static string ForConnection(string text, bool connected, bool reconnecting)
        => connected ? text : reconnecting ? ReconnectingMessage : "Not connected";

    internal static ChargingStatusPresentation FromText(string text)
    {
        // Empty text, whitespace-only text and the plain word Connected all produce the green
        // connected card.
        if (string.IsNullOrWhiteSpace(text) || text == "Connected")
            return new ChargingStatusPresentation("Connected", string.Empty,
                ChargingStatusTint.Green, PowerGlyph);

        var title = text;
        var subtitle = string.Empty;
        // Only the first newline splits the text; e.g. "Buffered discharge\nTarget: 80%" gives the
        // title Buffered discharge and the subtitle Target: 80%, and any later newlines stay in
        // the subtitle.
        int separator = text.IndexOf('\n');
        if (separator >= 0)
        {
            title = text[..separator];
            subtitle = text[(separator + 1)..];
        }

        // Existing control-loop strings remain the single behavioural contract.
        if (text == ReconnectingMessage)
            return new ChargingStatusPresentation(title, subtitle,
                ChargingStatusTint.Blue, InfoGlyph);
        // Prefix tests look at the title only, so subtitle text never changes the tint or glyph.
        if (Starts(title, "Powering Computer"))
            return new ChargingStatusPresentation(title, subtitle,
                ChargingStatusTint.Blue, PowerGlyph);
        if (Starts(title, "Waiting for charging"))
            return new ChargingStatusPresentation(title, subtitle,
                ChargingStatusTint.Violet, WaitGlyph);
        if (Starts(title, "Battery unavailable"))
            return new ChargingStatusPresentation(title, subtitle,
                ChargingStatusTint.Blue, InfoGlyph);
        if (Starts(title, "Buffered discharge"))
            return new ChargingStatusPresentation(title, subtitle,
                ChargingStatusTint.Orange, PauseGlyph);
        if (Starts(title, "Charging paused"))
            return new ChargingStatusPresentation(title, subtitle,
                ChargingStatusTint.Orange, PauseGlyph);
        if (Starts(title, FleetStopPending))
            return new ChargingStatusPresentation(title, subtitle,
                ChargingStatusTint.Violet, WaitGlyph);
        if (Starts(title, FleetStopConfirmed))
            return new ChargingStatusPresentation(title, subtitle,
                ChargingStatusTint.Orange, PauseGlyph);
        // The bracketed target moves into the subtitle; e.g. the title "Charging (→80%)" becomes
        // Charging with the subtitle "(→80%)".
        if (Starts(title, "Charging ("))
            return new ChargingStatusPresentation("Charging",
                title["Charging ".Length..], ChargingStatusTint.Green, BoltGlyph);
        if (Starts(title, "Topping Up ("))
            return new ChargingStatusPresentation("Topping Up",
                title["Topping Up ".Length..], ChargingStatusTint.Green, BoltGlyph);

        // Unrecognised text keeps the whole original string, newline included, as the subtitle.
        return new ChargingStatusPresentation("Status", text,
            ChargingStatusTint.Blue, InfoGlyph);
    }

    internal static ChargingStatusPresentation ManualSwitch(bool powerOn, bool powerKnown)
    {
        // An unknown power state takes precedence over the powerOn flag.
        string state = !powerKnown ? "Power Unknown" : powerOn ? "Power ON" : "Power OFF";
        string detail = !powerKnown
            ? "Charge limiting disabled - power state not confirmed"
            : powerOn
                ? "Charge limiting disabled - charging continuously"
                : "Charge limiting disabled - power manually turned off";
        return new ChargingStatusPresentation($"Manual Switch: {state}", detail,
            ChargingStatusTint.Yellow, BulbGlyph);
    }

    /// <summary>Name the target that buffered discharge is holding.</summary>
    internal static string BufferedDischargeMessage(uint target, uint? level, bool isBaseTarget)
    {
        string limit = isBaseTarget ? "Base Target" : "Target";
        // Reached is added only when a level is known and is at or above the target; e.g. target
        // 80 at level 82 gives "Buffered discharge\nTarget Reached: 80%".
        string reached = level is uint now && now >= target ? " Reached" : string.Empty;
        return $"Buffered discharge\n{limit}{reached}: {target}%";
    }

    internal static string ChargingMessage(uint chargeLimit, bool toppingUp,
        long secondsToTarget, DateTime now)
    {
        string prefix = toppingUp ? "Topping Up" : "Charging";
        // A finish time is shown only for estimates above zero and under one day (86,400 s); any
        // other estimate omits it.
        return secondsToTarget is > 0 and < 86_400
            ? $"{prefix} (→{chargeLimit}% by {DesktopChargingPolicy.ScheduleDisplayTime(now.AddSeconds(secondsToTarget)).ToString("HH:mm", CultureInfo.InvariantCulture)})"
            : $"{prefix} (→{chargeLimit}%)";
    }

    internal ChargingStatusPresentation WithPauseDetails(uint? percent, uint policyTarget,
        int manualLimit, int allowedDrop, bool schedulerEnabled,
        ChargingStatusOccurrence? occurrence, bool maintainingBase, bool toppingUp)
    {
        if (!Starts(Title, "Charging paused") || percent is not uint level) return this;
        // At or above the policy target, the title names what is holding charging: base
        // enforcement if maintaining a slot's base, top-up ready if topping up, otherwise target
        // reached. Below the target, the original title is kept.
        string title = level >= policyTarget
            ? maintainingBase && occurrence?.Base is int baseLimit
                ? $"Base Enforcement - {baseLimit}%"
                : toppingUp ? $"Top-Up Ready - {policyTarget}%" : "Target Reached - Paused"
            : Title;
        // A positive manual limit wins over the slot's top-up. With neither, the detail only
        // reports the current level.
        int target = manualLimit > 0 ? manualLimit : occurrence?.TopUp ?? 0;
        string detail = target <= 0
            ? $"Currently at: {level}%"
            : level >= target ? $"Target reached: {target}%" : $"Target: {target}%";
        // A known slot adds its top-up and its day and time. The resume rule is shown only when
        // there is no slot and the scheduler is off.
        if (occurrence is ChargingStatusOccurrence slot)
        {
            var scheduled = DesktopChargingPolicy.ScheduleDisplayTime(slot.At);
            detail += $"\nScheduled: {slot.TopUp}% on {scheduled:ddd} at {scheduled.ToString("HH:mm", CultureInfo.InvariantCulture)}";
        }
        else if (!schedulerEnabled)
            detail += "\n" + DesktopChargingPolicy.ResumeDetail(manualLimit, allowedDrop);
        return this with { Title = title, Subtitle = detail };
    }

    /// <summary>
    /// Hours do not wrap at 24; e.g. 3,725 s shows 01:02 and 90,000 s shows 25:00.
    /// </summary>
    internal static string TopUpCountdown(long seconds)
        => FormattableString.Invariant(
            $"Top-up starts in {seconds / 3_600:00}:{seconds / 60 % 60:00}");

    private static bool Starts(string text, string prefix)
        => text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
}
