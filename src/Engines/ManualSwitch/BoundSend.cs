namespace ZenbeTro.Engines.ManualSwitch;

/// <summary>
/// Queues one write on the link. The link calls <paramref name="mayTransmit"/> immediately before
/// delivery and transmits only when it returns true, then reports the result through
/// <paramref name="onOutcome"/>.
/// </summary>
internal delegate Task BoundSend(string text, Func<bool> mayTransmit, Action<bool> onOutcome);
