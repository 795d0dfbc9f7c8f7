/*
 * Thin wrappers over Serilog's static logger at Information and Debug levels; category overloads
 * prefix messages as "category: message".
 */
namespace ZenbeTro.Helpers;


public static class LoggingHelper
{
    public static void Log(string message)
    {
        Serilog.Log.Information(message);
    }

    public static void Log(string message, string category)
    {
        Log($"{category}: {message}");
    }

    public static void LogDebug(string message)
    {
        Serilog.Log.Debug(message);
    }

    public static void LogDebug(string message, string category)
    {
        LogDebug($"{category}: {message}");
    }
}
