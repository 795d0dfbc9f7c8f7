/*
 * Immutable result pairing whether a change was applied with an optional message.
 */
namespace ZenbeTro.Engines.ManualSwitch;

internal readonly record struct ManualSwitchOutcome(bool Applied, string? Message);
