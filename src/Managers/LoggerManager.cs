/*
 * Sets up the global Serilog logger to write to the debug output and to a size-rolled text file in
 * a log directory, and later packages the newest log file into a zip for sending. The file sink is
 * filtered on a static flag that is read for each event, so turning file logging on or off takes
 * effect without rebuilding the logger. SendLogFile picks the most recently written log file and
 * copies it into a timestamped zip in the same directory. If the file cannot be read it retries
 * once after half a second, then hands the zip path to MailManager.
 */
using ZenbeTro.Helpers;
using ZenbeTro.Settings;
using ZenbeTro.Services.Logs;
using Serilog;
using System.IO;
using System.IO.Compression;

namespace ZenbeTro.Managers;

public class LoggerManager
{
    // Volatile: the app/file settings changes update it while Serilog's sink reads it on logger threads
    public static volatile bool FileLoggingEnabled = true;
    private readonly string logFilesDirectoryPath;
    private const string DefaultLogFileName = "logfile";
    private const string LogFileExtension = ".txt";
    private const int DefaultLogFileWriteTimeInSeconds = 5;

    private static LoggerManager? _instance;
    public static LoggerManager Instance {
        get {
            // The constructor stores itself through ??=, so the getter can discard the result of
            // new. The first instance built becomes the singleton, and later constructions still
            // reconfigure Log.Logger without replacing it.
            if (_instance == null) { new LoggerManager(LogFileCatalog.DefaultDirectory); }
            return _instance!;
        }
    }

    public LoggerManager(string logFilesDirectoryPath)
    {
        this.logFilesDirectoryPath = logFilesDirectoryPath;
        // Falls back to true when no settings manager exists yet.
        FileLoggingEnabled = App.JsonSettingsManager?.Settings.FileLoggingEnabled ?? true;

        // The file sink rolls at 2 MiB and keeps up to 31 files. Buffered events are flushed every
        // 5 seconds. Rolled files keep the logfile prefix and .txt extension, so the search
        // pattern in GetLatestLogFileInfo still matches them.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.Logger(fileLog => fileLog
                .Filter.ByIncludingOnly(_ => FileLoggingEnabled)
                .WriteTo.File(
                    path: Path.Combine(logFilesDirectoryPath, $"{DefaultLogFileName}{LogFileExtension}"),
                    fileSizeLimitBytes: 2 * 1024 * 1024,
                    rollOnFileSizeLimit: true,
                    flushToDiskInterval: TimeSpan.FromSeconds(DefaultLogFileWriteTimeInSeconds),
                    rollingInterval: RollingInterval.Infinite,
                    retainedFileCountLimit: 31))
            .WriteTo.Debug()
            .CreateLogger();
        Log.Debug($"Application started at {DateTime.Now:HH:mm:ss}");
        // Registered only after Log.Logger is configured, so the logger is already set up once
        // Instance returns it.
        _instance ??= this;
    }

    public async Task SendLogFile(bool crashed = false)
    {
        // The crashed flag is passed on as deleteFile, so after a crash the source log file is
        // removed once it has been zipped.
        FileInfo? zipFileInfo = await CompressLatestLogFile(crashed);
        if (zipFileInfo == null) { LoggingHelper.Log("Unable to compress the last log file"); return; }
        MailManager.Instance.SendEmail(zipFileInfo.FullName);
    }

    public static void SetFileLoggingEnabled(bool enabled)
    {
        FileLoggingEnabled = enabled;
        // Saved so the choice is restored by the constructor on the next start.
        App.JsonSettingsManager?.SetSetting("FileLoggingEnabled", enabled);

        LoggingHelper.Log(enabled ? "File logging enabled by user" : "File logging disabled by user", "LoggerManager");
    }

    private async Task<FileInfo?> CompressLatestLogFile(bool deleteFile)
    {
        FileInfo? fileInfo = GetLatestLogFileInfo();
        if (fileInfo is null) { LoggingHelper.Log("Nothing to compress."); return null; }

        // The zip name is the log file's base name plus the local time down to the second. This
        // keeps repeated sends from overwriting each other unless they fall in the same second.
        string zipFileName = $"{Path.GetFileNameWithoutExtension(fileInfo.FullName)}_{DateTime.Now:yyyyMMddHHmmss}.zip";
        string zipFilePath = Path.Combine(logFilesDirectoryPath, zipFileName);

        // Create the zip file and add the log file to it
        using (FileStream zipStream = new FileStream(zipFilePath, FileMode.Create))
        using (ZipArchive zipArchive = new ZipArchive(zipStream, ZipArchiveMode.Create))
        {
            ZipArchiveEntry zipEntryLog = zipArchive.CreateEntry(fileInfo.Name);
            bool success = TryCompressFile(zipEntryLog, fileInfo);
            if (!success)
            {
                // Waits 500 ms and tries once more, for the case where the file is briefly locked.
                // A second IOException ends the compression with null.
                await Task.Delay(500);

                success = TryCompressFile(zipEntryLog, fileInfo);
                if (!success)
                {
                    LoggingHelper.Log("Unable to compress the last log file", "LoggerManager");
                    return null;
                }
                
            }
            
        }

        // The delete happens only after the zip and its entry stream are closed.
        if (deleteFile) { File.Delete(fileInfo.FullName); }

        LoggingHelper.Log($"Compressed log file to '{zipFileName}'");

        return new FileInfo(zipFilePath);
    }

    private bool TryCompressFile(ZipArchiveEntry zipEntry, FileInfo fileInfo)
    {
        try
        {
            // FileShare.ReadWrite lets the file be read while Serilog still has it open for
            // writing. Only IOException is turned into false; other exceptions reach the caller.
            using (Stream destination = zipEntry.Open()) 
            using (FileStream source = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                source.CopyTo(destination);
        }
        catch (IOException)
        {
            return false;
        }

        return true;
    }
    public void Close()
    {
        // Flushes buffered events and closes the sinks. Events logged afterward are not written.
        Log.CloseAndFlush();
    }

    private FileInfo? GetLatestLogFileInfo()
    {
        if (!Directory.Exists(logFilesDirectoryPath)) { LoggingHelper.Log("Directory not found."); return null; }

        // The wildcard covers both the current file and the numbered rolled files.
        string[] files = Directory.GetFiles(logFilesDirectoryPath, "logfile*.txt");
        if (files.Length == 0) { LoggingHelper.Log("No log files found."); return null; }

        // The newest file is chosen by last write time, not by name.
        var fileInfo = files.Select(file => new FileInfo(file))
            .OrderByDescending(file => file.LastWriteTime)
            .FirstOrDefault();

        if (fileInfo is null) { LoggingHelper.Log("No log files found."); return null; }

        return fileInfo;
    }

}
