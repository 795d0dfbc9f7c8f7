/*
 * Captures startup system details, then hooks the process-wide crash events so the first unhandled
 * exception from the UI dispatcher, an unobserved task or the app domain produces one crash
 * report. HandleCrash drives the rest: it builds a text report, writes it to three disk locations,
 * logs a sanitized copy, sends a sanitized remote report through the analytics service, then asks
 * the user whether to upload the log file and ends the process. The one-shot crashHandled flag is
 * the only state the handlers share. The _systemInfo dictionary is filled once in the constructor
 * and read by both the local and remote reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ZenbeTro.Extensions;
using ZenbeTro.Helpers;
using Microsoft.Win32;
using Serilog;
using System.Diagnostics;
using System.Management;
using ZenbeTro.Managers;
using ZenbeTro.Services.Analytics;

namespace ZenbeTro
{
    public class CrashHandler
    {
        /// <summary>
        /// Set by whichever handler runs first, so later crashes from any source return at once and
        /// only one report and prompt happen per process.
        /// </summary>
        private bool crashHandled = false;
        /// <summary>
        /// Filled only during construction, so values such as Timestamp and WorkingSet describe
        /// startup, not the moment of the crash.
        /// </summary>
        private readonly Dictionary<string, object> _systemInfo = new Dictionary<string, object>();

        /// <summary>
        /// Collection runs before any handler is attached. If it or any subscription throws, the
        /// failure is logged and rethrown, so the caller never gets a half-wired handler.
        /// </summary>
        public CrashHandler(Application application)
        {
            try
            {
                CollectSystemInformation();
                // Handle exceptions in the main thread (UI thread)
                application.DispatcherUnhandledException += Application_DispatcherUnhandledException;
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                LoggingHelper.Log("Enhanced CrashHandler initialized successfully");
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Failed to initialize CrashHandler: {ex.Message}");
                throw;
            }
        }

        private async void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                if (crashHandled) return;
                crashHandled = true;
                // Marking the exception handled stops the dispatcher from ending the app right
                // away, so the async report can finish. The process still ends through the
                // Environment.Exit calls in HandleCrash and SendCrashLog.
                e.Handled = true;
                await HandleCrash("DispatcherUnhandledException", e.Exception);
            }
            catch
            {
                // Silently fail in crash handler to prevent infinite loops
            }
        }

        private async void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                if (crashHandled) return;
                crashHandled = true;
                // Marking the exception observed before the hop to the UI thread means the
                // runtime's own escalation policy does not act on it.
                e.SetObserved();
                // HandleCrash shows a MessageBox and uses the dispatcher-bound Application, so it
                // is run through the dispatcher rather than on the finalizer thread that raises
                // this event.
                await Application.Current.Dispatcher.SafeInvokeAsync(async () =>
                {
                    await HandleCrash("TaskScheduler_UnobservedTaskException", e.Exception);
                });
            }
            catch
            {
                // Silently fail in crash handler to prevent infinite loops
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                if (crashHandled) return;
                crashHandled = true;
                // ExceptionObject is typed as object and may not be an Exception, so it is wrapped
                // to give HandleCrash a single type to work with.
                var exception = e.ExceptionObject as Exception ?? new Exception($"Non-exception crash: {e.ExceptionObject}");
                // Invoke runs HandleCrash on the UI thread only up to its first await and returns
                // the pending task. When already on the UI thread the task is not blocked on,
                // because its continuations need that same thread.
                var crashTask = Application.Current.Dispatcher.Invoke<Task>(() =>
                    HandleCrash($"CurrentDomain_UnhandledException (IsTerminating={e.IsTerminating})", exception));
                // The runtime ends the process when this handler returns, so a worker thread waits
                // here until the report and prompt are done.
                if (!Application.Current.Dispatcher.CheckAccess()) crashTask.GetAwaiter().GetResult();
            }
            catch
            {
                // Silently fail in crash handler to prevent infinite loops
            }
        }

        /// <summary>
        /// Records diagnostics only. It never supplies an assembly, so the load proceeds as if no
        /// handler were attached.
        /// </summary>
        private Assembly? CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var assemblyName = new AssemblyName(args.Name).Name;
            LoggingHelper.Log($"Assembly resolve failed for: {assemblyName}");

            var sb = new StringBuilder();
            sb.AppendLine($"ASSEMBLY RESOLVE FAILURE: {DateTime.Now}");
            sb.AppendLine($"Requested Assembly: {args.Name}");
            sb.AppendLine($"Requesting Assembly: {args.RequestingAssembly?.FullName ?? "Unknown"}");
            sb.AppendLine($"AppDomain: {AppDomain.CurrentDomain.FriendlyName}");
            sb.AppendLine();
            sb.AppendLine("Currently Loaded Assemblies:");
            // The list is capped at twenty entries to keep a single log line bounded.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Take(20))
            {
                sb.AppendLine($"  {assembly.FullName}");
            }

            LoggingHelper.Log(sb.ToString());
            // Returning null leaves resolution to the runtime or to any other subscriber.
            return null;
        }

        /// <summary>
        /// Each source is gathered separately, so one failure costs only its own entries. Anything
        /// already stored stays when a later step throws.
        /// </summary>
        private void CollectSystemInformation()
        {
            try
            {
                _systemInfo["Timestamp"] = DateTime.Now;
                _systemInfo["OSVersion"] = Environment.OSVersion.ToString();
                _systemInfo["Is64BitOS"] = Environment.Is64BitOperatingSystem;
                _systemInfo["Is64BitProcess"] = Environment.Is64BitProcess;
                _systemInfo["ProcessorCount"] = Environment.ProcessorCount;
                _systemInfo["CLRVersion"] = Environment.Version.ToString();
                _systemInfo["WorkingSet"] = Environment.WorkingSet;
                // GetCommandLineArgs puts the executable path first, so "app.exe -x" gives length
                // 2 and a count of 1. Max keeps the count at 0 if the array is empty.
                _systemInfo["LaunchArgumentCount"] = Math.Max(0, Environment.GetCommandLineArgs().Length - 1);

                var assembly = Assembly.GetExecutingAssembly();
                _systemInfo["AssemblyArchitecture"] = RuntimeInformation.ProcessArchitecture.ToString();
                _systemInfo["AssemblyLocation"] = assembly.Location;

                // Get .NET version
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    // The registry key and its Release value may be absent on a given machine, and
                    // then no NETFrameworkVersion entry is written.
                    if (key?.GetValue("Release") != null)
                    {
                        int releaseKey = (int)key.GetValue("Release");
                        _systemInfo["NETFrameworkVersion"] = GetDotNetVersion(releaseKey);
                    }
                }

                // CPU and RAM information
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                    {
                        // Only the first result is used; the break skips any further rows.
                        foreach (ManagementObject mo in searcher.Get())
                        {
                            _systemInfo["TotalPhysicalMemory"] = Convert.ToUInt64(mo["TotalPhysicalMemory"]);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A query failure is stored under its own key instead of aborting, so the
                    // processor query below still runs.
                    _systemInfo["MemoryInfoError"] = ex.Message;
                }

                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor"))
                    {
                        foreach (ManagementObject mo in searcher.Get())
                        {
                            _systemInfo["ProcessorName"] = mo["Name"].ToString();
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _systemInfo["ProcessorInfoError"] = ex.Message;
                }
            }
            catch (Exception ex)
            {
                // The full exception text, not just the message, is kept because this catch covers
                // every step above it.
                _systemInfo["SystemInfoError"] = ex.ToString();
            }
        }

        /// <summary>
        /// Thresholds are checked from highest to lowest, so the first match is the largest one not
        /// above the key. For example, 528040 fails the first test and returns the 4.8 label.
        /// Anything below the last threshold gives "Unknown".
        /// </summary>
        private static string GetDotNetVersion(int releaseKey)
        {
            if (releaseKey >= 533320) return ".NET Framework 4.8.1 or later";
            if (releaseKey >= 528040) return ".NET Framework 4.8";
            if (releaseKey >= 461808) return ".NET Framework 4.7.2";
            if (releaseKey >= 461308) return ".NET Framework 4.7.1";
            if (releaseKey >= 460798) return ".NET Framework 4.7";
            if (releaseKey >= 394802) return ".NET Framework 4.6.2";
            if (releaseKey >= 394254) return ".NET Framework 4.6.1";
            if (releaseKey >= 393295) return ".NET Framework 4.6";
            if (releaseKey >= 379893) return ".NET Framework 4.5.2";
            if (releaseKey >= 378675) return ".NET Framework 4.5.1";
            if (releaseKey >= 378389) return ".NET Framework 4.5";
            return "Unknown";
        }

        /// <summary>
        /// The order matters: local files are written before logging and the remote send, so a
        /// report exists even if those later steps fail. The user prompt comes last because
        /// SendCrashLog ends the process.
        /// </summary>
        private async Task HandleCrash(string context, Exception exception)
        {
            try
            {
                var crashReport = CreateDetailedCrashReport(context, exception);
                await WriteCrashReport(crashReport);

                // Log to Serilog with the sanitized exception
                var privacyReport = CrashReportSanitizer.Sanitize(exception);
                // The log line and the structured Serilog event both carry the sanitized
                // exception, not the raw one.
                LoggingHelper.Log($"DETAILED CRASH: {context} - {privacyReport.Message}");
                Log.Error(privacyReport, "Detailed crash in {Context}", context);
                // Flushing here ensures buffered log events reach their sinks before either exit
                // path ends the process.
                Log.CloseAndFlush();

                // The remote send has its own try, so its failure is only logged and the user
                // prompt still follows.
                try
                {
                    // The remote payload comes from separate sanitizer calls on the system info
                    // and exception, not from the local report text.
                    var remoteSystemInfo = CrashReportSanitizer.RemoteSystemInfo(_systemInfo);
                    var remoteCrashReport = CrashReportSanitizer.BuildRemoteReport(
                        context,
                        DateTime.Now,
                        exception,
                        remoteSystemInfo);
                    AnalyticsService.Instance.TrackCrash(exception, context, new Dictionary<string, object>
                    {
                        ["crash_report"] = remoteCrashReport,
                        ["system_info"] = remoteSystemInfo
                    });
                }
                catch (Exception sentryEx)
                {
                    LoggingHelper.Log($"Failed to send crash to Sentry: {sentryEx.Message}");
                }

                await SendCrashLog(crashReport);
            }
            catch (Exception innerEx)
            {
                try
                {
                    // Last-resort record when the normal path fails. Both exception texts go
                    // through the sanitizer before being written.
                    File.WriteAllText(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "sysanix_crash_handler_failure.txt"),
                        $"Crash handler failed: {CrashReportSanitizer.RedactText(innerEx.ToString())}\nOriginal crash: {CrashReportSanitizer.Sanitize(exception)}");
                }
                catch
                {
                    // Complete failure - exit silently
                }
                // The exit code is 1 here, which tells this failure apart from the normal exit
                // code 0 in SendCrashLog.
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Process, assembly and thread details are read at crash time, unlike the startup snapshot
        /// in _systemInfo.
        /// </summary>
        private string CreateDetailedCrashReport(string context, Exception exception)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== ZENBETRO DETAILED CRASH REPORT ===");
            sb.AppendLine($"Crash Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
            sb.AppendLine($"Context: {context}");
            sb.AppendLine();

            sb.AppendLine("=== EXCEPTION DETAILS ===");
            // The exception chain is formatted by the sanitizer helper rather than with ToString
            // directly.
            sb.Append(CrashReportSanitizer.FormatExceptionChain(exception));

            sb.AppendLine("=== SYSTEM INFORMATION ===");
            sb.Append(CrashReportSanitizer.FormatLocalSystemInfo(_systemInfo));

            sb.AppendLine();
            sb.AppendLine("=== PROCESS INFORMATION ===");
            // The same Process instance supplies the thread list used further down.
            var process = Process.GetCurrentProcess();
            sb.AppendLine($"Process ID: {process.Id}");
            sb.AppendLine($"Process Name: {process.ProcessName}");
            sb.AppendLine($"Start Time: {process.StartTime}");
            sb.AppendLine($"Working Set: {process.WorkingSet64:N0} bytes");
            sb.AppendLine($"Peak Working Set: {process.PeakWorkingSet64:N0} bytes");
            sb.AppendLine($"Private Memory: {process.PrivateMemorySize64:N0} bytes");
            sb.AppendLine($"Virtual Memory: {process.VirtualMemorySize64:N0} bytes");
            sb.AppendLine($"Threads: {process.Threads.Count}");

            sb.AppendLine();
            sb.AppendLine("=== LOADED ASSEMBLIES (First 30) ===");
            // The list is capped at thirty assemblies. Each one has its own try, so an assembly
            // whose properties throw loses only its own entry.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Take(30))
            {
                try
                {
                    sb.AppendLine($"{assembly.FullName}");
                    sb.AppendLine($"  Location: {assembly.Location}");
                    sb.AppendLine($"  Base Directory: {AppContext.BaseDirectory}");
                    sb.AppendLine();
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"  Error getting assembly info: {ex.Message}");
                }
            }

            sb.AppendLine("=== THREAD INFORMATION ===");
            foreach (ProcessThread thread in process.Threads)
            {
                try
                {
                    sb.AppendLine($"Thread ID: {thread.Id}, State: {thread.ThreadState}, Priority: {thread.PriorityLevel}");
                }
                catch
                {
                    // Some thread info may not be accessible
                }
            }

            sb.AppendLine();
            sb.AppendLine("=== END CRASH REPORT ===");

            return sb.ToString();
        }

        /// <summary>
        /// The three writes run at the same time, and each swallows its own errors, so one
        /// unwritable location does not stop the others.
        /// </summary>
        private async Task WriteCrashReport(string crashReport)
        {
            var tasks = new List<Task>
            {
                // Write to AppData
                Task.Run(() =>
                {
                    try
                    {
                        var crashDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Sysanix");
                        Directory.CreateDirectory(crashDir);
                        // The AppData name includes the time down to the second, so separate
                        // crashes keep separate files. The Desktop and temp names are fixed and
                        // overwrite the previous copy.
                        var fileName = $"detailed_crash_report_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
                        File.WriteAllText(Path.Combine(crashDir, fileName), crashReport);
                    }
                    catch { }
                }),

                // Write to Desktop
                Task.Run(() =>
                {
                    try
                    {
                        File.WriteAllText(
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "sysanix_detailed_crash.txt"),
                            crashReport);
                    }
                    catch { }
                }),

                // Write to temp directory
                Task.Run(() =>
                {
                    try
                    {
                        File.WriteAllText(Path.Combine(Path.GetTempPath(), "sysanix_crash_emergency.txt"), crashReport);
                    }
                    catch { }
                })
            };

            // Waits for all three writes; since each swallows its errors, this await does not
            // throw from file failures.
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Always ends the process, whatever the user answers.
        /// </summary>
        private async Task SendCrashLog(string? detailedReport = null)
        {
            // HandleCrash always passes the report text, so the detailed wording is the one shown
            // from that path.
            var message = detailedReport != null
                ? "A detailed crash report has been generated. The report contains system information that will help diagnose the issue.\n\nWould you like to send the crash report to the Sysanix team?"
                : "A crash log file has been written to the logs directory. Would you like to send the crash log to the Sysanix team?";

            // The dialog blocks until the user answers, which also holds off process exit.
            var result = MessageBox.Show(
                message,
                "Sysanix application has crashed",
                MessageBoxButton.YesNo,
                MessageBoxImage.Error);

            // Only a Yes answer uploads the log file, and the upload is awaited before exit.
            if (result == MessageBoxResult.Yes)
            {
                await LoggerManager.Instance.SendLogFile(true);
            }

            // Ends the process even when the dispatcher exception was marked handled, so the app
            // does not keep running after a crash.
            Environment.Exit(0);
        }
    }
}
