namespace ZenbeTro.Services.History;

/// <summary>
/// The two crossings a charge event records — charging started, charging stopped.
/// </summary>
internal enum ChargeEventKind
{
    /// <summary>
    /// Only two members; ChargingStarted is 0 and so the default.
    /// </summary>
    ChargingStarted,
    ChargingStopped,
}
