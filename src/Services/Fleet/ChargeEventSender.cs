using ZenbeTro.Services.History;

namespace ZenbeTro.Services.Fleet;

/// <summary>
/// How one batch reaches fleet, injected so the drain loop is testable without a network.
/// </summary>
/// <param name="batch">The events to record, oldest first.</param>
/// <returns>The HTTP status fleet answered with; only a 2xx acknowledges the whole batch.</returns>
/// <exception cref="Exception">
/// Any failure to get an answer — connection, timeout. The drain stops and backs off; the queue is
/// unchanged, so the same events go again next time.
/// </exception>
internal delegate Task<int> ChargeEventSender(
    FleetLink link, IReadOnlyList<ChargeEvent> batch, CancellationToken cancellation);
