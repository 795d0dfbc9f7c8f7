/*
 * Runs a repeating check loop: a one-shot 500 ms timer calls the subclass's CheckMessagesToBeSent
 * and is restarted only after that call returns.
 */
using System;
using System.Timers;

namespace ZenbeTro.Services
{
    /// <summary>
    /// Base class for message handlers that need periodic message processing
    /// </summary>
    public abstract class MessageHandlerBase
    {
        private System.Timers.Timer _checkMessagesTimer = new System.Timers.Timer(TimeSpan.FromMilliseconds(500));

        public MessageHandlerBase()
        {
            _checkMessagesTimer.Elapsed += CheckMessagesTimer_Elapsed;
            // With AutoReset off, a slow check cannot overlap the next tick; if the override
            // throws, the restart below is skipped and checks stop.
            _checkMessagesTimer.AutoReset = false;
            _checkMessagesTimer.Start();
        }

        public virtual void Reset()
        {
            _checkMessagesTimer?.Stop();
        }

        protected abstract void CheckMessagesToBeSent();

        private void CheckMessagesTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CheckMessagesToBeSent();
            _checkMessagesTimer.Start();
        }
    }
}
