/*
 * Identifies which stored profile an offline edit targets, by source, address and link generation.
 */
namespace ZenbeTro.Settings;

public readonly record struct LocalProfileTarget(LocalProfileSource Source, ulong Address,
    long LinkGeneration = 0);
