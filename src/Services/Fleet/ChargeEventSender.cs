using ZenbeTro.Services.History;

namespace ZenbeTro.Services.Fleet;

/// <summary>
/// How one batch reaches fleet, injected so the drain loop is testable without a network.
/// </summary>
/// <param name="batch">The events to record, oldest first.</param>
/// <returns>How many of the batch fleet now holds.</returns>
/// <exception cref="Exception">
/// Any failure — connection, refusal, rejection, timeout. The drain stops and reports it; the queue is
/// unchanged, so the same events go again next time.
/// </exception>
internal delegate Task<int> ChargeEventSender(
    FleetLink link, IReadOnlyList<ChargeEvent> batch, CancellationToken cancellation);
