/*
 * Turns exceptions and system information into text with links, query strings and key=value
 * secrets replaced by "[redacted]". There are two outputs: a full local rendering of the exception
 * chain, and a remote report cut down to an allow-listed set of system keys, bounded messages, the
 * first stack lines and a capped total length. DescribeChain is the shared step that walks the
 * inner exceptions and redacts every field before either formatter uses it.
 * SanitizedCrashException packages the same redacted text as an exception object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenbeTro.Services.Analytics
{
    /// <summary>
    /// Pure crash-report text transforms: redaction, bounding and formatting of exception chains
    /// and system information. Every member is a deterministic string transform with no I/O.
    /// </summary>
    internal static class CrashReportSanitizer
    {
        internal const string Redacted = "[redacted]";
        internal const int MaxMessageLength = 1000;
        internal const int MaxStackLines = 40;
        internal const int MaxChainDepth = 10;
        internal const int MaxRemoteReportLength = 5000;
        private const string Ellipsis = "...";

        internal static string RedactText(string? text)
        {
            if (string.IsNullOrEmpty(text))
            return text ?? string.Empty;

            string redacted = SysanixUri.Replace(text, _ => "sysanix://" + Redacted);
            redacted = UrlQuery.Replace(redacted, m => m.Groups[1].Value + "?" + Redacted);
            return SecretPair.Replace(redacted, m => m.Groups[1].Value + "=" + Redacted);
        }

        internal static string Bound(string text, int maxLength)
        {
            // The result can be three characters longer than maxLength: 1005 characters bounded to
            // 1000 give 1003.
            return text.Length <= maxLength ? text : text.Substring(0, maxLength) + Ellipsis;
        }

        internal static string FirstLines(string? text, int maxLines)
        {
            if (string.IsNullOrEmpty(text))
            return string.Empty;

            // Splits on '\n' and trims a trailing '\r' from each kept line, so CRLF input comes
            // back joined with '\n' only.
            return string.Join("\n", text.Split('\n').Take(maxLines).Select(line => line.TrimEnd('\r')));
        }

        internal static IReadOnlyList<ExceptionDescription> DescribeChain(Exception? exception)
        {
            var chain = new List<ExceptionDescription>();
            Exception? e = exception;
            // Only InnerException is followed, for at most 10 levels; a null exception yields an
            // empty list. Stack is empty when StackTrace is null, because RedactText turns null
            // into "".
            while (e != null && chain.Count < MaxChainDepth)
            {
                chain.Add(new ExceptionDescription(
                    TypeName: e.GetType().FullName ?? "Exception",
                    Source: RedactText(e.Source),
                    Message: RedactText(e.Message),
                    Stack: RedactText(e.StackTrace)));
                e = e.InnerException;
            }
            return chain;
        }

        internal static string FormatExceptionChain(Exception? exception)
        {
            var sb = new StringBuilder();
            int index = 0;
            foreach (ExceptionDescription ex in DescribeChain(exception))
            {
                // The outer exception has no prefix, and inner ones are labelled "[Inner 1] ",
                // "[Inner 2] " and so on.
                string prefix = index == 0 ? string.Empty : $"[Inner {index}] ";
                sb.AppendLine($"{prefix}Type: {ex.TypeName}");
                sb.AppendLine($"{prefix}Message: {ex.Message}");
                sb.AppendLine($"{prefix}Source: {ex.Source}");
                if (ex.Stack.Length > 0)
                {
                    sb.AppendLine($"{prefix}Stack Trace:");
                    sb.AppendLine(ex.Stack);
                }
                sb.AppendLine();
                index++;
            }
            return sb.ToString();
        }

        internal static string FormatLocalSystemInfo(IReadOnlyDictionary<string, object?> systemInfo)
        {
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, object?> kvp in systemInfo)
            {
                // The "CommandLine" entry is always left out of the local text, while every other
                // value is redacted.
                if (kvp.Key == "CommandLine")
                    continue;
                sb.AppendLine($"{kvp.Key}: {RedactText(kvp.Value?.ToString())}");
            }
            return sb.ToString();
        }

        internal static IReadOnlyDictionary<string, object?> RemoteSystemInfo(IReadOnlyDictionary<string, object?> systemInfo)
        {
            var remote = new Dictionary<string, object?>(StringComparer.Ordinal);
            // Only keys in RemoteSystemKeys whose values are non-null are copied. String values
            // are redacted and bounded, and other values pass through as objects.
            foreach (string key in RemoteSystemKeys)
            {
                if (systemInfo.TryGetValue(key, out object? value) && value != null)
                    remote[key] = value is string str ? Bound(RedactText(str), MaxMessageLength) : value;
            }
            return remote;
        }

        internal static string BuildRemoteReport(string context, DateTime timestamp, Exception exception, IReadOnlyDictionary<string, object?> remoteSystemInfo)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== ZENBETRO CRASH REPORT (REMOTE, SANITIZED) ===");
            sb.AppendLine($"Crash Time: {timestamp:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"Context: {RedactText(context)}");
            sb.AppendLine();
            sb.AppendLine("=== SYSTEM INFORMATION ===");
            // Values are printed as given without redaction, so callers pass the output of
            // RemoteSystemInfo here.
            foreach (KeyValuePair<string, object?> kvp in remoteSystemInfo)
                sb.AppendLine($"{kvp.Key}: {kvp.Value}");

            sb.AppendLine();
            sb.AppendLine("=== EXCEPTION ===");
            int index = 0;
            foreach (ExceptionDescription ex in DescribeChain(exception))
            {
                string prefix = index == 0 ? string.Empty : $"[Inner {index}] ";
                sb.AppendLine($"{prefix}Type: {ex.TypeName}");
                sb.AppendLine($"{prefix}Message: {Bound(ex.Message, MaxMessageLength)}");
                string stack = FirstLines(ex.Stack, MaxStackLines);
                if (stack.Length > 0)
                {
                    sb.AppendLine($"{prefix}Stack Trace:");
                    sb.AppendLine(stack);
                }
                sb.AppendLine();
                index++;
            }
            sb.AppendLine("=== END CRASH REPORT ===");
            // Unlike the local format, Source is omitted, each message is bounded and only the
            // first 40 stack lines are kept. The whole report is capped at 5000 characters plus
            // the ellipsis.
            return Bound(sb.ToString(), MaxRemoteReportLength);
        }

        internal static SanitizedCrashException Sanitize(Exception exception)
        {
            return new SanitizedCrashException(exception);
        }

        internal sealed record ExceptionDescription(string TypeName, string Source, string Message, string Stack);
        private static readonly string[] RemoteSystemKeys = new[]
        {
            "Timestamp", "OSVersion", "Is64BitOS", "Is64BitProcess", "ProcessorCount",
            "CLRVersion", "WorkingSet", "AssemblyArchitecture", "NETFrameworkVersion",
            "TotalPhysicalMemory", "ProcessorName",
        };

        /// <summary>
        /// The lookbehind stops a match when a letter comes directly before "sysanix".
        /// </summary>
        private static readonly Regex SysanixUri = new(
            @"(?<![A-Za-z])sysanix://[^\s""'<>]*",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex UrlQuery = new(
            @"\b([a-z][a-z0-9+.\-]*://[^\s""'<>?#]*)\?[^\s""'<>#]*",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The lookbehind also applies to key names, so in "zipcode=1" the "code" key does not
        /// match because "p" precedes it.
        /// </summary>
        private static readonly Regex SecretPair = new(
            @"(?<![A-Za-z])(t|state|cf_session|cf_state|token|access_token|secret|password|pairing_code|code)=[^\s&""'<>]*",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }

    /// <summary>
    /// Stand-in exception carrying only redacted text.
    /// </summary>
    internal sealed class SanitizedCrashException : Exception
    {
        /// <summary>
        /// Holds at most 40 redacted stack lines and is returned by the StackTrace override.
        /// </summary>
        private readonly string _stackTrace;
        private readonly string _text;

        internal SanitizedCrashException(Exception original)
            : base(CrashReportSanitizer.Bound(CrashReportSanitizer.RedactText(original?.Message), CrashReportSanitizer.MaxMessageLength))
        {
            // The exception's own type is always SanitizedCrashException, so the original type
            // name is kept here, with "Exception" used when original is null.
            OriginalTypeName = original?.GetType().FullName ?? "Exception";
            _stackTrace = CrashReportSanitizer.FirstLines(CrashReportSanitizer.RedactText(original?.StackTrace), CrashReportSanitizer.MaxStackLines);
            _text = CrashReportSanitizer.FormatExceptionChain(original);
        }

        internal string OriginalTypeName { get; }

        public override string StackTrace => _stackTrace;

        /// <summary>
        /// ToString returns the full redacted chain built once in the constructor, not the base
        /// formatting.
        /// </summary>
        public override string ToString() => _text;
    }
}
