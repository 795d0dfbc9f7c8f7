/*
 * Bundles a trickle verdict, a strike count and a changed flag into one immutable value.
 */
namespace ZenbeTro.Engines.Passthrough;

internal readonly record struct TrickleOutcome(TrickleVerdict Verdict, int Strikes, bool Changed);
