/*
 * Publishes scheduler status strings to subscribers and keeps the latest one for polling through
 * GetCurrentStatus. Every update is logged with the current subscriber count, and the base class
 * timer re-sends the stored message while its Received flag is false.
 */
using ZenbeTro.Helpers;
using ZenbeTro.Models;

namespace ZenbeTro.Services
{
    /// <summary>
    /// Handler for scheduler status message events
    /// </summary>
    public class SchedulerStatusMessageHandler : MessageHandlerBase, ISchedulerStatusMessageHandler
    {
        public event SchedulerStatusHandler SchedulerStatusUpdated;
        private StatusMessageArgs<string> _currentStatusMessage;
        private string _lastStatusMessage;

        public void UpdateSchedulerStatus(string statusMessage)
        {
            // The ?? 0 keeps the count at zero when no handler is attached.
            LoggingHelper.Log($"SchedulerStatusMessageHandler: UpdateSchedulerStatus called with '{statusMessage}', subscribers={SchedulerStatusUpdated?.GetInvocationList()?.Length ?? 0}",
                "SchedulerStatusMessageHandler");
            _lastStatusMessage = statusMessage;
            _currentStatusMessage = new StatusMessageArgs<string> { Content = statusMessage };
            SchedulerStatusUpdated?.Invoke(_currentStatusMessage);
        }

        public string GetCurrentStatus()
        {
            LoggingHelper.Log($"SchedulerStatusMessageHandler: GetCurrentStatus returning '{_lastStatusMessage}'",
                "SchedulerStatusMessageHandler");
            // Null until UpdateSchedulerStatus has run once.
            return _lastStatusMessage;
        }

        protected override void CheckMessagesToBeSent()
        {
            if (_currentStatusMessage is not null && !_currentStatusMessage.Received)
            {
                // Each resend goes through UpdateSchedulerStatus, so it logs again and replaces
                // the args object with a new, unreceived one.
                UpdateSchedulerStatus(_currentStatusMessage.Content);
            }
        }
    }
}
