/*
 * Central error handling: a caller passes an exception with a context and severity, or a filled
 * ErrorInfo, and the handler logs it and shows a dialog matched to the severity on the UI
 * dispatcher. For severities at or above High in the enum's order, it also sends the error to the
 * analytics service and may upload the log file. Missing user text and suggested actions are
 * filled from per-severity tables. Each stage catches and logs its own exceptions, so a failure
 * while handling an error is not thrown back to the caller.
 */
using ZenbeTro.Services.Analytics;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using ZenbeTro.Helpers;
using ZenbeTro.Managers;

namespace ZenbeTro.Services
{
    /// <summary>
    /// Data passed through every stage of ErrorHandler; Timestamp and AppVersion are filled when
    /// the object is constructed, not when the error is handled.
    /// </summary>
    public class ErrorInfo
    {
        public Exception Exception { get; set; }
        public string UserMessage { get; set; }
        public string Context { get; set; }
        public ErrorSeverity Severity { get; set; }
        public string SuggestedAction { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public string AppVersion { get; set; } = GetApplicationVersion();
        public string SystemInfo { get; set; }

        private static string GetApplicationVersion()
        {
            try
            {
                // Any failure while reading the version, such as a null Version, falls back to the
                // fixed string in the catch.
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
            }
            catch
            {
                return "1.0.0";
            }
        }
    }

    public class ErrorHandler
    {
        private static ErrorHandler _instance;
        /// <summary>
        /// Created lazily on first access; the private constructor keeps this the only way to get
        /// an instance.
        /// </summary>
        public static ErrorHandler Instance => _instance ??= new ErrorHandler();

        private ErrorHandler() { }

        /// <summary>
        /// Order matters: the dialog is awaited before reporting, so the report prompt and log
        /// upload start only after the user closes the severity dialog. The &gt;= test compares
        /// ErrorSeverity's underlying values, so which severities get reported depends on how that
        /// enum is ordered.
        /// </summary>
        public async Task HandleErrorAsync(ErrorInfo errorInfo)
        {
            try
            {
                LogError(errorInfo);
                await ShowUserErrorAsync(errorInfo);

                if (errorInfo.Severity >= ErrorSeverity.High)
                {
                    await ReportErrorAsync(errorInfo);
                }
            }
            catch (Exception innerEx)
            {
                // Failures from any stage stop here, so handling an error never throws back into
                // the caller.
                LoggingHelper.Log($"ErrorHandler failed: {innerEx.Message}");
            }
        }

        /// <summary>
        /// User message and suggested action come from the severity defaults only when the caller
        /// passes null; an empty string is kept as given.
        /// </summary>
        public async Task HandleErrorAsync(Exception ex, string context, ErrorSeverity severity = ErrorSeverity.Medium, string userMessage = null, string suggestedAction = null)
        {
            var errorInfo = new ErrorInfo
            {
                Exception = ex,
                Context = context,
                Severity = severity,
                UserMessage = userMessage ?? GetDefaultUserMessage(ex, severity),
                SuggestedAction = suggestedAction ?? GetDefaultSuggestedAction(severity),
                SystemInfo = GetSystemInfo()
            };

            await HandleErrorAsync(errorInfo);
        }

        private void LogError(ErrorInfo errorInfo)
        {
            LoggingHelper.Log($"ERROR [{errorInfo.Severity}] in {errorInfo.Context}: {errorInfo.Exception?.Message}");
            // The stack trace and inner message are logged only when an exception is attached;
            // otherwise the header line still logs, with an empty message.
            if (errorInfo.Exception != null)
            {
                LoggingHelper.Log($"Stack trace: {errorInfo.Exception.StackTrace}");
                LoggingHelper.Log($"Inner exception: {errorInfo.Exception.InnerException?.Message}");
            }
            LoggingHelper.Log($"System info: {errorInfo.SystemInfo}");
            LoggingHelper.Log($"User message: {errorInfo.UserMessage}");
        }

        private async Task ShowUserErrorAsync(ErrorInfo errorInfo)
        {
            // MessageBox has to run on the UI thread, so the dialog is marshalled to the
            // application dispatcher; awaiting it waits until the modal box is closed.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // The three dialog cases differ only in icon; Low, and any value outside the
                    // named cases, shows nothing and is only logged.
                    switch (errorInfo.Severity)
                    {
                        case ErrorSeverity.Fatal:
                            var title = GetErrorTitle(errorInfo.Severity);
                            var content = $"{errorInfo.UserMessage}\n\n{errorInfo.SuggestedAction}";
                            System.Windows.MessageBox.Show(content, title, 
                                MessageBoxButton.OK, MessageBoxImage.Error);
                            break;

                        case ErrorSeverity.High:
                            var hTitle = GetErrorTitle(errorInfo.Severity);
                            var hContent = $"{errorInfo.UserMessage}\n\n{errorInfo.SuggestedAction}";
                            System.Windows.MessageBox.Show(hContent, hTitle, 
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                            break;

                        case ErrorSeverity.Medium:
                            var mTitle = GetErrorTitle(errorInfo.Severity);
                            var mContent = $"{errorInfo.UserMessage}\n\n{errorInfo.SuggestedAction}";
                            System.Windows.MessageBox.Show(mContent, mTitle, 
                                MessageBoxButton.OK, MessageBoxImage.Information);
                            break;

                        case ErrorSeverity.Low:
                            break;
                    }

                }
                catch (Exception ex)
                {
                    LoggingHelper.Log($"Failed to show error dialog: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// The reporting steps are kept apart: an analytics failure is caught on its own, so the
        /// log upload step still runs.
        /// </summary>
        private async Task ReportErrorAsync(ErrorInfo errorInfo)
        {
            try
            {
                var errorReport = CreateErrorReport(errorInfo);
                // The text report goes only to the local log; the analytics call receives the same
                // fields one by one in a dictionary.
                LoggingHelper.Log($"Error report created: {errorReport}");

                try
                {
                    AnalyticsService.Instance.CaptureException(
                        errorInfo.Exception,
                        errorInfo.Context,
                        new Dictionary<string, object>
                        {
                            ["severity"] = errorInfo.Severity.ToString(),
                            ["user_message"] = errorInfo.UserMessage,
                            ["suggested_action"] = errorInfo.SuggestedAction,
                            ["app_version"] = errorInfo.AppVersion,
                            ["system_info"] = errorInfo.SystemInfo
                        });
                }
                catch (Exception analyticsEx)
                {
                    LoggingHelper.Log($"Failed to send to Sentry: {analyticsEx.Message}");
                }

                // Fatal errors upload the log without asking; other reported severities first ask
                // with a Yes/No box and upload only on Yes.
                if (errorInfo.Severity == ErrorSeverity.Fatal)
                {
                    await LoggerManager.Instance.SendLogFile(true);
                }
                else
                {
                    var result = System.Windows.MessageBox.Show(
                        "Would you like to send an error report to help improve Sysanix? This helps us fix issues faster.",
                        "Send Error Report",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        await LoggerManager.Instance.SendLogFile(false);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Failed to report error: {ex.Message}");
            }
        }

        /// <summary>
        /// Null exception fields render as empty text through the ?. operators, so a report can
        /// still be built for an ErrorInfo with no exception.
        /// </summary>
        private string CreateErrorReport(ErrorInfo errorInfo)
        {
            return $"[ERROR REPORT]\n" +
                   $"Timestamp: {errorInfo.Timestamp:yyyy-MM-dd HH:mm:ss}\n" +
                   $"App Version: {errorInfo.AppVersion}\n" +
                   $"Severity: {errorInfo.Severity}\n" +
                   $"Context: {errorInfo.Context}\n" +
                   $"Exception: {errorInfo.Exception?.GetType().Name}\n" +
                   $"Message: {errorInfo.Exception?.Message}\n" +
                   $"System Info: {errorInfo.SystemInfo}\n" +
                   $"Stack Trace: {errorInfo.Exception?.StackTrace}";
        }

        /// <summary>
        /// The text is chosen by severity alone; the fallback arm covers values outside the four
        /// named cases.
        /// </summary>
        private string GetDefaultUserMessage(Exception ex, ErrorSeverity severity)
        {
            return severity switch
            {
                ErrorSeverity.Fatal => "Sysanix encountered a critical error and needs to restart.",
                ErrorSeverity.High => "Sysanix encountered an important error that may affect functionality.",
                ErrorSeverity.Medium => "Sysanix encountered an error but can continue running.",
                ErrorSeverity.Low => "A minor issue occurred in Sysanix.",
                _ => "An unexpected error occurred in Sysanix."
            };
        }

        /// <summary>
        /// Paired with GetDefaultUserMessage: the two texts are joined with a blank line in the
        /// dialog body.
        /// </summary>
        private string GetDefaultSuggestedAction(ErrorSeverity severity)
        {
            return severity switch
            {
                ErrorSeverity.Fatal => "The application will restart automatically. If this continues, please contact support.",
                ErrorSeverity.High => "Some features may not work correctly. Try restarting the application if problems persist.",
                ErrorSeverity.Medium => "The application should continue working normally. If issues persist, try restarting.",
                ErrorSeverity.Low => "No action required. The issue has been logged for investigation.",
                _ => "If this error continues to occur, please restart the application."
            };
        }

        /// <summary>
        /// Only the Fatal, High and Medium titles reach a dialog, since Low shows none.
        /// </summary>
        private string GetErrorTitle(ErrorSeverity severity)
        {
            return severity switch
            {
                ErrorSeverity.Fatal => "Critical Error - Sysanix",
                ErrorSeverity.High => "Important Error - Sysanix",
                ErrorSeverity.Medium => "Error - Sysanix",
                ErrorSeverity.Low => "Notice - Sysanix",
                _ => "Error - Sysanix"
            };
        }

        /// <summary>
        /// Any failure while reading environment values returns a placeholder, so error handling
        /// can carry on.
        /// </summary>
        private string GetSystemInfo()
        {
            try
            {
                return $"OS: {Environment.OSVersion}, " +
                       $"CLR: {Environment.Version}, " +
                       $"64-bit: {Environment.Is64BitOperatingSystem}";
            }
            catch
            {
                return "System info unavailable";
            }
        }

        /// <summary>
        /// Startup failures are always handled as High, so they get a warning dialog and then go on
        /// to reporting. The context becomes "Startup/" plus the component, for example
        /// "Startup/ble".
        /// </summary>
        public async Task HandleStartupErrorAsync(Exception ex, string component)
        {
            var userMessage = $"Sysanix failed to initialize {component}. " +
                             "This may be due to missing dependencies or system configuration issues.";
            
            var suggestedAction = GetStartupErrorAction(component);
            await HandleErrorAsync(ex, $"Startup/{component}", ErrorSeverity.High, userMessage, suggestedAction);
        }

        private string GetStartupErrorAction(string component)
        {
            // Matching is done on the lower-cased name, so "BLE" and "Bluetooth" both select the
            // first text, and unmatched names get the generic advice. The component must be
            // non-null, since ToLower is called on it.
            return component.ToLower() switch
            {
                "bluetooth" or "ble" => "Please ensure Bluetooth is enabled and drivers are installed. Try running as administrator.",
                "settings" => "Settings file may be corrupted. The app will use defaults. Check file permissions in the app directory.",
                "logging" => "Unable to create log files. Check write permissions in the app directory or run as administrator.",
                _ => "Try running the application as administrator or reinstalling Sysanix."
            };
        }
    }
}
