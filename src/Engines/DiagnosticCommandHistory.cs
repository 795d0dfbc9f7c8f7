namespace ZenbeTro.Engines;

/// <summary>
/// Records accepted diagnostic commands; readers see whole snapshots because each update publishes
/// a new immutable record.
/// </summary>
internal sealed class DiagnosticCommandHistory
{
    /// <summary>Immutable projection consumers can read as one coherent state.</summary>
    /// <param name="Last">Null before anything's been sent; "Other command" if the command matches none of the recognized ones.</param>
    /// <param name="LastPio">Null until an AT+PIO20/AT+PIO21 has been sent at all.</param>
    internal sealed record Snapshot(string? Last, string? LastPio);

    internal Snapshot Current => current;

    internal void RecordAccepted(string command)
    {
        var last = command switch
        {
            "AT+DISC" or "AT+PWMT0" or "AT+PWMT1" or "AT+PWMT2" or
                "AT+AUTO?" or "AT+AUTO0" or "AT+AUTO1" or
                "AT+HALF0" or "AT+HALF1" or "AT+STAT?" or
                "AT+PDMO1" or "AT+PDMO2" or "AT+ISPD?" or
                "AT+PIO2?" or "AT+PIO20" or "AT+PIO21" or "AT+CAPA?"
                => command,
            _ => "Other command"
        };

        // Read-then-write is not atomic, so concurrent calls can lose an update; the last PIO
        // survives commands that are not PIO writes.
        var lastPio = command is "AT+PIO20" or "AT+PIO21" ? command : current.LastPio;
        current = new Snapshot(last, lastPio);
    }

    /// <summary>
    /// Volatile so a snapshot published on one thread is seen whole on another.
    /// </summary>
    private volatile Snapshot current = new(Last: null, LastPio: null);
}
