/*
 * Immutable value binding an engine object to an address, generation and link; the link defaults
 * to zero, which SameLink never accepts as live.
 */
namespace ZenbeTro.Engines.ManualSwitch;

internal readonly record struct ManualSwitchBinding(
    object? Engine, ulong Address, long Generation, long Link = 0);
