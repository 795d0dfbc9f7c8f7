namespace ZenbeTro.Engines;

/// <summary>Colour of the scheduler top-up countdown: violet within an hour, yellow within two, blue beyond.</summary>
public enum SchedulerNoticeTint
{
    Blue,
    Violet,
    Yellow,
}
