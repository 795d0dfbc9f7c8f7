using ZenbeTro.Models;

namespace ZenbeTro.Services;

/// <summary>
/// Carries scheduler status messages to the UI for the current charge session.
/// </summary>
public interface ISchedulerStatusMessageHandler
{
    event SchedulerStatusHandler? SchedulerStatusUpdated;

    void UpdateSchedulerStatus(string statusMessage);

    /// <summary>
    /// The last status message published.
    /// </summary>
    string GetCurrentStatus();

    void Reset();
}

/// <summary>
/// Handlers return void and run on the raising thread, so slow work in one delays the raiser.
/// </summary>
public delegate void SchedulerStatusHandler(StatusMessageArgs<string> statusMessage);
