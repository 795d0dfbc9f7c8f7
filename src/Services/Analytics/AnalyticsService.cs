using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Sentry;
using ZenbeTro.Helpers;

namespace ZenbeTro.Services.Analytics
{
    /// <summary>
    /// Service for tracking analytics events and crash reporting.
    /// Uses Sentry.io for error reporting and event tracking.
    /// Thread-safe singleton pattern.
    /// </summary>
    public class AnalyticsService
    {
        private static AnalyticsService? _instance;
        private static readonly object _lock = new();
        private bool _isInitialized;
        private string? _userId;
        private string? _deviceId;

        /// <summary>
        /// Gets the singleton instance of AnalyticsService.
        /// </summary>
        public static AnalyticsService Instance
        {
            get
            {
                // Double-checked locking. The unlocked null test skips the lock after first
                // creation, and the ??= inside the lock stops two racing threads from both
                // constructing.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        _instance ??= new AnalyticsService();
                    }
                }
                return _instance;
            }
        }

        private AnalyticsService()
        {
        }

        /// <summary>
        /// Initializes the analytics service with Sentry DSN.
        /// Call this once during app startup.
        /// </summary>
        /// <param name="dsn">Sentry DSN (Data Source Name) for your project</param>
        /// <param name="environment">Optional environment name (e.g., "production", "beta")</param>
        public void Initialize(string dsn, string? environment = null)
        {
            // Initialize runs at most once successfully. An empty DSN or a thrown exception leaves
            // the flag false, so a later call may try again.
            if (_isInitialized)
            {
                LoggingHelper.Log("AnalyticsService: Already initialized");
                return;
            }

            if (string.IsNullOrWhiteSpace(dsn))
            {
                LoggingHelper.Log("AnalyticsService: DSN is empty, analytics disabled");
                return;
            }

            try
            {
                SentrySdk.Init(options =>
                {
                    options.Dsn = dsn;

                    // Set environment
                    options.Environment = environment ?? GetDefaultEnvironment();

                    // Set application version
                    options.Release = GetAppVersion();

                    // Performance monitoring (optional - increase for more detailed profiling)
                    options.IsGlobalModeEnabled = true;
                    // Samples 1 in 5 performance transactions, so about 20 of every 100
                    // StartTransaction calls are sent. Error sampling below stays at 1.0.
                    options.TracesSampleRate = 0.2; // 20% of transactions (adjust as needed)

                    // Breadcrumbs configuration (trail of events leading to error)
                    options.SampleRate = 1.0f; // Capture all errors
                    options.MaxBreadcrumbs = 100;

                    // Privacy: Redact sensitive data
                    options.SendDefaultPii = false; // Don't send Personally Identifiable Information
                    // Stack traces are attached to message events too, including every TrackEvent
                    // call, not only to exceptions.
                    options.AttachStacktrace = true;

                    // User tracking (anonymous)
                    options.AutoSessionTracking = true;

                    // Debug mode (enable for testing, disable for production)
                    options.Debug = false;

                    // Set event processor to add custom context
                    options.SetBeforeSend((sentryEvent, hint) =>
                    {
                        // Add custom tags to every event
                        sentryEvent.SetTag("app_type", "wpf_desktop");
                        // These tags are added in the before-send callback, so they apply to every
                        // event, including ones captured directly through SentrySdk elsewhere.
                        sentryEvent.SetTag("os_version", Environment.OSVersion.ToString());
                        sentryEvent.SetTag("clr_version", Environment.Version.ToString());
                        sentryEvent.SetTag("is_64bit", Environment.Is64BitProcess.ToString());

                        return sentryEvent;
                    });
                });

                // Set before GenerateAnonymousIds and the launch event, because TrackEvent returns
                // early while this flag is false and "app_started" would otherwise be dropped.
                _isInitialized = true;

                // Generate anonymous user and device IDs
                GenerateAnonymousIds();

                // Configure Sentry scope with anonymous user info
                SentrySdk.ConfigureScope(scope =>
                {
                    scope.User = new SentryUser
                    {
                        Id = _userId
                    };
                    // The null-forgiving operator relies on GenerateAnonymousIds always assigning
                    // _deviceId, either from the hash or from the GUID fallback.
                    scope.SetTag("device_id", _deviceId!);
                });

                LoggingHelper.Log($"AnalyticsService: Initialized successfully (Environment: {environment ?? GetDefaultEnvironment()})");

                // Track app launch
                TrackEvent("app_started", "app_lifecycle");
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"AnalyticsService: Failed to initialize - {ex.Message}");
                // Any failure after SentrySdk.Init, including in scope setup, leaves the service
                // reporting as uninitialized, so every tracking call becomes a no-op even if the
                // SDK itself started.
                _isInitialized = false;
            }
        }

        /// <summary>
        /// Tracks a custom analytics event.
        /// </summary>
        /// <param name="eventName">Name of the event (e.g., "device_scan_started")</param>
        /// <param name="category">Event category (e.g., "device_detection", "charging")</param>
        /// <param name="properties">Optional properties to attach to the event</param>
        public void TrackEvent(string eventName, string category, Dictionary<string, object>? properties = null)
        {
            if (!_isInitialized)
            {
                return;
            }

            try
            {
                // Convert properties to Sentry breadcrumb data (strings only)
                Dictionary<string, string>? breadcrumbData = null;
                if (properties != null)
                {
                    // Breadcrumb data must be strings. A null value becomes an empty string.
                    // ToDictionary cannot throw on duplicate keys here, because the source
                    // dictionary already has unique keys.
                    breadcrumbData = properties.ToDictionary(
                        kvp => kvp.Key,
                        kvp => kvp.Value?.ToString() ?? string.Empty
                    );
                }

                // Add breadcrumb
                SentrySdk.AddBreadcrumb(
                    message: eventName,
                    category: category,
                    type: "user",
                    data: breadcrumbData,
                    level: BreadcrumbLevel.Info
                );

                // Also create a message for server-side analytics
                SentrySdk.CaptureMessage(
                    $"[{category}] {eventName}",
                    scope =>
                    {
                        scope.Level = SentryLevel.Info;
                        scope.SetTag("event_name", eventName);
                        scope.SetTag("event_category", category);

                        // Add all properties as extras
                        if (properties != null)
                        {
                            foreach (var prop in properties)
                            {
                                // Extras keep the original typed values, unlike the stringified
                                // breadcrumb data above, so numbers and bools reach the server
                                // unchanged.
                                scope.SetExtra(prop.Key, prop.Value);
                            }
                        }
                    },
                    SentryLevel.Info
                );

                LoggingHelper.Log($"Analytics: {category}/{eventName}");
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"AnalyticsService: Failed to track event - {ex.Message}");
            }
        }

        /// <summary>
        /// Adds a breadcrumb (trail of events that led to an error).
        /// </summary>
        public void AddBreadcrumb(string message, string category, IDictionary<string, string>? data = null)
        {
            if (!_isInitialized)
            {
                return;
            }

            try
            {
                SentrySdk.AddBreadcrumb(
                    message: message,
                    category: category,
                    type: "navigation",
                    data: data,
                    level: BreadcrumbLevel.Info
                );
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"AnalyticsService: Failed to add breadcrumb - {ex.Message}");
            }
        }

        /// <summary>
        /// Captures an exception and sends it to Sentry.
        /// </summary>
        public void CaptureException(Exception exception, string? context = null, Dictionary<string, object>? extras = null)
        {
            if (!_isInitialized)
            {
                // Uninitialized or disabled, exceptions go only to the local log. TrackCrash, by
                // contrast, drops them without logging.
                LoggingHelper.Log($"AnalyticsService: Not initialized, logging exception locally - {exception.Message}");
                return;
            }

            try
            {
                SentrySdk.CaptureException(exception, scope =>
                {
                    // Add context if provided
                    if (!string.IsNullOrEmpty(context))
                    {
                        scope.SetTag("error_context", context);
                    }

                    // Add extras if provided
                    if (extras != null)
                    {
                        foreach (var extra in extras)
                        {
                            scope.SetExtra(extra.Key, extra.Value);
                        }
                    }
                });

                LoggingHelper.Log($"Analytics: Exception captured - {exception.GetType().Name}: {exception.Message}");
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"AnalyticsService: Failed to capture exception - {ex.Message}");
            }
        }

        /// <summary>
        /// Starts a performance transaction (for tracking operation duration).
        /// </summary>
        public IDisposable? StartTransaction(string name, string operation)
        {
            if (!_isInitialized)
            {
                return null;
            }

            try
            {
                var transaction = SentrySdk.StartTransaction(name, operation);
                // The wrapper lets callers end the transaction with a using block. A null result,
                // when uninitialized or on failure, works with using, which skips Dispose on null.
                return new TransactionWrapper(transaction);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"AnalyticsService: Failed to start transaction - {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Updates the device context for analytics (e.g., when a Sysanix device connects).
        /// </summary>
        public void SetDeviceContext(string? deviceName, string? firmwareVersion = null, string? hardwareVersion = null)
        {
            if (!_isInitialized)
            {
                return;
            }

            try
            {
                SentrySdk.ConfigureScope(scope =>
                {
                    // With a null name the tag is set to "none" rather than removed. Empty
                    // firmware or hardware versions leave any previous tag in place;
                    // ClearDeviceContext removes all three.
                    scope.SetTag("sysanix_device", deviceName ?? "none");

                    if (!string.IsNullOrEmpty(firmwareVersion))
                    {
                        scope.SetTag("firmware_version", firmwareVersion);
                    }

                    if (!string.IsNullOrEmpty(hardwareVersion))
                    {
                        scope.SetTag("hardware_version", hardwareVersion);
                    }
                });
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"AnalyticsService: Failed to set device context - {ex.Message}");
            }
        }

        /// <summary>
        /// Clears device context (e.g., when device disconnects).
        /// </summary>
        public void ClearDeviceContext()
        {
            if (!_isInitialized)
            {
                return;
            }

            try
            {
                SentrySdk.ConfigureScope(scope =>
                {
                    scope.UnsetTag("sysanix_device");
                    scope.UnsetTag("firmware_version");
                    scope.UnsetTag("hardware_version");
                });
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"AnalyticsService: Failed to clear device context - {ex.Message}");
            }
        }

        /// <summary>
        /// Handles app shutdown - flushes pending events to Sentry.
        /// </summary>
        public void Shutdown()
        {
            if (!_isInitialized)
            {
                return;
            }

            try
            {
                // Track app shutdown
                TrackEvent("app_shutdown", "app_lifecycle");

                // Flush pending events (wait up to 2 seconds)
                SentrySdk.Flush(TimeSpan.FromSeconds(2));

                // Close Sentry SDK
                SentrySdk.Close();

                // Cleared only after Close succeeds. If Flush or Close throws, the flag stays true
                // and later calls still reach the SDK.
                _isInitialized = false;
                LoggingHelper.Log("AnalyticsService: Shutdown complete");
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"AnalyticsService: Error during shutdown - {ex.Message}");
            }
        }

        /// <summary>
        /// Disables analytics after user opt-out.
        /// Closes the Sentry hub and stops future capture calls.
        /// </summary>
        public void Disable()
        {
            // Cleared before closing so that capture calls racing with Disable return at their
            // guard instead of reaching a closed hub. Unlike Shutdown, no final event is sent and
            // nothing is flushed.
            _isInitialized = false;
            try
            {
                SentrySdk.Close();
                LoggingHelper.Log("AnalyticsService: Disabled by user; no further events are sent");
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"AnalyticsService: Error while disabling - {ex.Message}");
            }
        }

        // ==================== Convenience Methods for Common Events ====================

        public void TrackDeviceScanStarted()
        {
            TrackEvent("device_scan_started", "device_checker");
        }

        /// <summary>
        /// The convenience trackers below all go through TrackEvent, which returns silently when
        /// uninitialized, so they are safe to call before Initialize or after Disable.
        /// </summary>
        public void TrackDeviceScanCompleted(int devicesFound, long durationMs)
        {
            TrackEvent("device_scan_completed", "device_checker", new Dictionary<string, object>
            {
                { "devices_found", devicesFound },
                { "duration_ms", durationMs }
            });
        }

        public void TrackDeviceConnectionStarted(string deviceName)
        {
            TrackEvent("device_connection_started", "device_checker", new Dictionary<string, object>
            {
                { "device_name", deviceName }
            });
        }

        public void TrackDeviceConnected(string deviceName, long durationMs)
        {
            TrackEvent("device_connected", "device_checker", new Dictionary<string, object>
            {
                { "device_name", deviceName },
                { "duration_ms", durationMs }
            });
        }

        public void TrackDeviceConnectionFailed(string deviceName, string reason)
        {
            TrackEvent("device_connection_failed", "device_checker", new Dictionary<string, object>
            {
                { "device_name", deviceName },
                { "failure_reason", reason }
            });
        }

        public void TrackChargeLimitSet(int previousLimit, int newLimit)
        {
            TrackEvent("charge_limit_set", "charge_limiter", new Dictionary<string, object>
            {
                { "previous_limit", previousLimit },
                { "new_limit", newLimit }
            });
        }

        public void TrackChargingStarted(int currentLevel, int targetLevel)
        {
            TrackEvent("charging_started", "charge_limiter", new Dictionary<string, object>
            {
                { "current_level", currentLevel },
                { "target_level", targetLevel }
            });
        }

        public void TrackChargingStopped(int finalLevel, string reason)
        {
            TrackEvent("charging_stopped", "charge_limiter", new Dictionary<string, object>
            {
                { "final_level", finalLevel },
                { "stop_reason", reason }
            });
        }

        public void TrackTargetReached(int targetLevel, int chargeDurationMinutes)
        {
            TrackEvent("target_reached", "charge_limiter", new Dictionary<string, object>
            {
                { "target_level", targetLevel },
                { "charge_duration_minutes", chargeDurationMinutes }
            });
        }

        public void TrackScheduleCreated(string scheduleId, int targetLevel, int daysActive)
        {
            TrackEvent("schedule_created", "scheduler", new Dictionary<string, object>
            {
                { "schedule_id", scheduleId },
                { "target_level", targetLevel },
                { "days_active", daysActive }
            });
        }

        public void TrackScheduleTriggered(string scheduleId, int targetLevel)
        {
            TrackEvent("schedule_triggered", "scheduler", new Dictionary<string, object>
            {
                { "schedule_id", scheduleId },
                { "target_level", targetLevel }
            });
        }

        public void TrackScheduleCompleted(string scheduleId, bool success)
        {
            TrackEvent("schedule_completed", "scheduler", new Dictionary<string, object>
            {
                { "schedule_id", scheduleId },
                { "success", success }
            });
        }

        // ==================== Crash Reporting ====================

        /// <summary>
        /// Captures an unhandled exception with enhanced privacy-safe diagnostic information.
        /// This is the primary method for crash reporting integration.
        /// </summary>
        /// <param name="exception">The unhandled exception</param>
        /// <param name="context">Where the crash occurred (e.g., "ble_operations", "charge_limiter")</param>
        /// <param name="extras">Additional context (optional)</param>
        public void TrackCrash(Exception exception, string context, Dictionary<string, object>? extras = null)
        {
            if (!_isInitialized)
            {
                return;
            }

            try
            {
                // Sanitize exception before sending (strip user paths)
                var sanitizedException = CrashReportSanitizer.Sanitize(exception);

                SentrySdk.CaptureException(sanitizedException, scope =>
                {
                    // Fatal on the scope overrides the default level, so crashes sort above
                    // ordinary captured exceptions.
                    scope.Level = SentryLevel.Fatal;
                    scope.SetTag("crash_context", context);
                    scope.SetTag("event_type", "app_crashed");

                    // Add extra diagnostic context provided by caller
                    if (extras != null)
                    {
                        foreach (var extra in extras)
                        {
                            scope.SetExtra(extra.Key, extra.Value);
                        }
                    }
                });

                // Also track as breadcrumb event for session timeline
                TrackEvent("app_crashed", "app_lifecycle", new Dictionary<string, object>
                {
                    { "crash_context", context },
                    { "exception_type", exception.GetType().Name },
                    { "exception_message", sanitizedException.Message }
                });

                // Force flush to ensure crash event is sent before app exits
                SentrySdk.Flush(TimeSpan.FromSeconds(2));

                LoggingHelper.Log($"Analytics: Crash captured - {context}: {exception.GetType().Name}");
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"AnalyticsService: Failed to track crash - {ex.Message}");
            }
        }

        // ==================== Power Management Case 3 Events ====================

        /// <summary>
        /// Tracks when zero power state is detected (device stops delivering power).
        /// </summary>
        public void TrackZeroPowerDetected(int attemptNumber, int maxAttempts)
        {
            TrackEvent("zero_power_detected", "power_management", new Dictionary<string, object>
            {
                { "attempt_number", attemptNumber },
                { "max_attempts", maxAttempts }
            });
        }

        /// <summary>
        /// Tracks when a zero power recovery attempt is made.
        /// </summary>
        public void TrackZeroPowerRecoveryAttempt(int attemptNumber, string recoveryMethod)
        {
            TrackEvent("zero_power_recovery_attempt", "power_management", new Dictionary<string, object>
            {
                { "attempt_number", attemptNumber },
                { "recovery_method", recoveryMethod }
            });
        }

        /// <summary>
        /// Tracks when zero power recovery fails after all attempts are exhausted.
        /// </summary>
        public void TrackZeroPowerRecoveryFailed(int totalAttempts)
        {
            // This method does not catch exceptions, unlike TrackEvent, so an SDK failure in
            // CaptureMessage propagates to the caller.
            if (!_isInitialized)
            {
                return;
            }

            // Track as error event to Sentry
            SentrySdk.CaptureMessage(
                $"Zero power recovery failed after {totalAttempts} attempts",
                scope =>
                {
                    // The scope level Error is applied when the event is processed, after the Info
                    // level passed as the last argument, so the message is reported as Error.
                    scope.Level = SentryLevel.Error;
                    scope.SetTag("failure_type", "zero_power_exhausted");
                    scope.SetExtra("total_attempts", totalAttempts);
                },
                SentryLevel.Info
            );

            TrackEvent("zero_power_recovery_failed", "power_management", new Dictionary<string, object>
            {
                { "total_attempts", totalAttempts }
            });
        }

        /// <summary>
        /// Tracks intermittent power patterns (fluctuating power readings).
        /// </summary>
        public void TrackIntermittentPower(double currentWatts, double previousWatts, double expectedWatts)
        {
            TrackEvent("intermittent_power_detected", "power_management", new Dictionary<string, object>
            {
                { "current_watts", currentWatts },
                { "previous_watts", previousWatts },
                { "expected_watts", expectedWatts },
                { "power_drop", previousWatts - currentWatts }
            });
        }

        /// <summary>
        /// Tracks when device fails to deliver expected power within tolerance threshold.
        /// </summary>
        public void TrackPowerDeliveryFailure(double expectedWatts, double actualWatts, string context)
        {
            // This method does not wrap its capture in try/catch, so an exception from
            // CaptureMessage reaches the caller.
            if (!_isInitialized)
            {
                return;
            }

            SentrySdk.CaptureMessage(
                $"Power delivery failure: expected {expectedWatts:F1}W, got {actualWatts:F1}W",
                scope =>
                {
                    // As in TrackZeroPowerRecoveryFailed, the scope sets the effective level, here
                    // Warning, over the Info argument.
                    scope.Level = SentryLevel.Warning;
                    scope.SetTag("failure_type", "power_delivery");
                    scope.SetTag("context", context);
                    scope.SetExtra("expected_watts", expectedWatts);
                    scope.SetExtra("actual_watts", actualWatts);
                },
                SentryLevel.Info
            );

            TrackEvent("power_delivery_failure", "power_management", new Dictionary<string, object>
            {
                { "expected_watts", expectedWatts },
                { "actual_watts", actualWatts },
                { "context", context },
                { "deficit_watts", expectedWatts - actualWatts }
            });
        }

        /// <summary>
        /// Tracks ramp-up failure (device fails to reach target wattage after multiple attempts).
        /// </summary>
        public void TrackPowerRampUpFailed(string reason, double lastWatts)
        {
            TrackEvent("power_ramp_up_failed", "power_management", new Dictionary<string, object>
            {
                { "failure_reason", reason },
                { "last_watts", lastWatts }
            });
        }

        // ==================== Bluetooth Connection Events ====================

        /// <summary>
        /// Tracks BLE connection loss during active charging.
        /// </summary>
        public void TrackBleConnectionLost(string deviceName, TimeSpan connectionDuration, string? reason = null)
        {
            TrackEvent("ble_connection_lost", "bluetooth", new Dictionary<string, object>
            {
                { "device_name", deviceName },
                { "connection_duration_seconds", connectionDuration.TotalSeconds },
                { "loss_reason", reason ?? "unknown" }
            });
        }

        /// <summary>
        /// Tracks BLE connection timeout during scan/connect.
        /// </summary>
        public void TrackBleConnectionTimeout(string deviceName, int timeoutSeconds)
        {
            TrackEvent("ble_connection_timeout", "bluetooth", new Dictionary<string, object>
            {
                { "device_name", deviceName },
                { "timeout_seconds", timeoutSeconds }
            });
        }

        /// <summary>
        /// Tracks when BLE reconnection attempts are exhausted.
        /// </summary>
        public void TrackBleReconnectExhausted(string deviceName, int totalAttempts)
        {
            // This method does not wrap its capture in try/catch, so an exception from
            // CaptureMessage reaches the caller.
            if (!_isInitialized)
            {
                return;
            }

            SentrySdk.CaptureMessage(
                $"BLE reconnection exhausted for {deviceName} after {totalAttempts} attempts",
                scope =>
                {
                    // The scope sets the effective level to Error, over the Info argument, as in
                    // the other failure reporters.
                    scope.Level = SentryLevel.Error;
                    scope.SetTag("failure_type", "ble_reconnect_exhausted");
                    scope.SetTag("device_name", deviceName);
                    scope.SetExtra("total_attempts", totalAttempts);
                },
                SentryLevel.Info
            );

            TrackEvent("ble_reconnect_exhausted", "bluetooth", new Dictionary<string, object>
            {
                { "device_name", deviceName },
                { "total_attempts", totalAttempts }
            });
        }

        /// <summary>
        /// Tracks individual BLE reconnection attempt.
        /// </summary>
        public void TrackBleReconnectFailed(string deviceName, int attemptNumber, string reason)
        {
            TrackEvent("ble_reconnect_failed", "bluetooth", new Dictionary<string, object>
            {
                { "device_name", deviceName },
                { "attempt_number", attemptNumber },
                { "failure_reason", reason }
            });
        }

        /// <summary>
        /// Tracks BLE communication error with device.
        /// </summary>
        public void TrackDeviceCommunicationError(string deviceName, string command, string error)
        {
            TrackEvent("device_communication_error", "bluetooth", new Dictionary<string, object>
            {
                { "device_name", deviceName },
                { "command", command },
                { "error", error }
            });
        }

        // ==================== Private Helper Methods ====================

        private string GetAppVersion()
        {
            try
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // Only Major.Minor.Build are used, so the revision number never affects the
                // release name. A missing version throws on the null-forgiving access and falls
                // back to "unknown".
                return $"{version!.Major}.{version.Minor}.{version.Build}";
            }
            catch
            {
                return "unknown";
            }
        }

        private string GetDefaultEnvironment()
        {
            return "production";
        }

        private void GenerateAnonymousIds()
        {
            try
            {
                // Generate anonymous user ID from machine name + username (hashed)
                var machineInfo = Environment.MachineName + Environment.UserName;
                // The user ID hashes machine name concatenated with user name, so two accounts on
                // one machine get different user IDs but share the device ID below. The
                // concatenation has no separator, so different name splits that join to the same
                // string hash alike.
                _userId = GenerateHash(machineInfo);

                // Generate stable device ID from machine name (hashed)
                _deviceId = GenerateHash(Environment.MachineName);
            }
            catch
            {
                // Fallback to GUID if hashing fails
                _userId = Guid.NewGuid().ToString("N").Substring(0, 16);
                // The fallback IDs are random per launch, so sessions from a machine whose hashing
                // failed cannot be linked across restarts.
                _deviceId = Guid.NewGuid().ToString("N").Substring(0, 16);
            }
        }

        private string GenerateHash(string input)
        {
            using var sha256 = SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes(input);
            var hash = sha256.ComputeHash(bytes);
            // Takes the first 16 hex characters, which is the first 8 bytes of the SHA-256 digest,
            // lowercased. "Hex" plus a fixed prefix length keeps IDs a stable 16 characters, the
            // same length as the GUID fallback in GenerateAnonymousIds.
            return BitConverter.ToString(hash).Replace("-", "").Substring(0, 16).ToLowerInvariant();
        }

        /// <summary>
        /// Wrapper class for Sentry transactions to implement IDisposable.
        /// </summary>
        private class TransactionWrapper : IDisposable
        {
            private readonly ITransactionTracer _transaction;

            public TransactionWrapper(ITransactionTracer transaction)
            {
                _transaction = transaction;
            }

            public void Dispose()
            {
                try
                {
                    // Errors while finishing are swallowed so that disposing at the end of a using
                    // block never throws out of the caller's code.
                    _transaction?.Finish();
                }
                catch
                {
                    // Ignore errors when finishing transaction
                }
            }
        }
    }
}
