namespace ZenbeTro.Services.Logs;

/// <summary>
/// One log file in the logs folder. A record, so two reads of an unchanged file compare equal.
/// </summary>
public sealed record LogFileEntry(string Name, long Length, DateTime LastWriteUtc, DateTime? CreatedUtc);
