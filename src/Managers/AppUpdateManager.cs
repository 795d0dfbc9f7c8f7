/*
 * Checks a Squirrel update feed, asks the user before applying a release it finds, and can repeat
 * the check hourly from a timer. CheckForUpdates is the single entry point for both manual and
 * timed checks. The IsRunning flag makes a call that overlaps a running check return false at
 * once. The timer runs only between StartTinmer and StopTinmer calls.
 */
using System;
using System.Threading.Tasks;
using ZenbeTro.Helpers;
using System.Timers;
using System.Windows;
using Squirrel;

namespace ZenbeTro.Managers
{
    /// <summary>
    /// Handles automatic update checking and installation.
    /// Uses Squirrel.Windows for updates.
    /// </summary>
    public class AppUpdateManager
    {
        /// <summary>
        /// Set for the duration of a check; the finally block clears it on every exit, including a
        /// declined prompt.
        /// </summary>
        bool IsRunning;
        /// <summary>
        /// One-hour interval; the first timed check comes an hour after StartTinmer, not
        /// immediately.
        /// </summary>
        readonly Timer timer = new(TimeSpan.FromHours(1));

        public AppUpdateManager()
        {
            timer.Elapsed += Timer_Elapsed;
        }

        /// <summary>
        /// Check for updates from the Squirrel feed.
        /// </summary>
        /// <returns>True if an update was installed, false otherwise.</returns>
        public async Task<bool> CheckForUpdates()
        {
            string origin = "AppUpdateManager.CheckForUpdates";

            if (IsRunning)
            {
                LoggingHelper.Log("Already running", origin);
                return false;
            }

            try
            {
                IsRunning = true;

                // Squirrel update URL
                using var mgr = new UpdateManager("https://updates.example/win/updates");

                // Any count above zero means the feed has releases to apply; declining the prompt
                // returns false without downloading.
                var result = await mgr.CheckForUpdate(false, null);
                if (result.ReleasesToApply.Count > 0)
                {
                    if (!await DialogHelper.AskYesNoDialog("New update found, would you like to update?"))
                    {
                        return false;
                    }

                    await mgr.UpdateApp();
                    LoggingHelper.Log("Application updated successfully", origin);
                    MessageBox.Show("Application has been updated. Please restart.");
                    // True only after UpdateApp has completed; the user is told to restart to run
                    // the new version.
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                // Feed and network errors are logged and reported as false, the same as no update.
                LoggingHelper.Log($"Failed to update. Exception: {ex.Message}", origin);
                return false;
            }
            finally
            {
                IsRunning = false;
            }
        }

        public void StartTinmer()
        {
            timer.Start();
        }

        public void StopTinmer()
        {
            timer.Stop();
        }

        /// <summary>
        /// System.Timers raises Elapsed on a thread-pool thread; because this handler is async
        /// void, the catch keeps an exception from escaping it.
        /// </summary>
        private async void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                await CheckForUpdates();
            }
            catch (Exception ex)
            {
                try
                {
                    LoggingHelper.Log($"AppUpdateManager.Timer_Elapsed failed: {ex.Message}");
                }
                catch { }
            }
        }
    }
}
