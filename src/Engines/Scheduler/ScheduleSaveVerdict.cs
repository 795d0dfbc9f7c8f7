namespace ZenbeTro.Engines.Scheduler
{
    /// <summary>
    /// Whether a schedule edit may still be saved when Save is pressed, or why not.
    /// </summary>
    public enum ScheduleSaveVerdict
    {
        Saveable,
        Unavailable,
        SourceRemoved,
        SourceChanged,
        RowChanged,
        Conflict,
    }
}
