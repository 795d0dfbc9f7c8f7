/*
 * Immutable value pairing a requested charging state with the UTC time it was sent.
 */
using System;

namespace ZenbeTro.Engines.ManualSwitch;

internal readonly record struct ExpectedFlip(bool ToCharging, DateTime SentAtUtc);
