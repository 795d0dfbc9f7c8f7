using ZenbeTro.Services.Logs;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>Job 25: the logs panel's files, through LogFileCatalog on a temp folder.</summary>
public sealed class LogsTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "zenbetro-logs-" + Guid.NewGuid().ToString("N"));

    public LogsTests() => Directory.CreateDirectory(folder);

    public void Dispose() => Directory.Delete(folder, recursive: true);

    private string Write(string name, string text, DateTime lastWriteUtc)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, lastWriteUtc);
        return path;
    }

    [Fact]
    public void LogsAreListedReadCopiedAndDeleted()
    {
        Write("logfile.txt", "old session\n", new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc));
        Write("logfile_001.txt", "new session\n", new DateTime(2026, 1, 2, 8, 0, 0, DateTimeKind.Utc));
        Write("notes.txt", "not a log", new DateTime(2026, 1, 3, 8, 0, 0, DateTimeKind.Utc));

        var files = LogFileCatalog.Scan(folder);
        Assert.Equal(new[] { "logfile_001.txt", "logfile.txt" }, files.Select(f => f.Name));
        Assert.Equal(24, LogFileCatalog.TotalBytes(files));
        Assert.Equal("24 B", LogFileCatalog.FormatSize(LogFileCatalog.TotalBytes(files)));

        Assert.Equal("new session\n", LogFileCatalog.ReadTail(folder, "logfile_001.txt"));
        var copy = Path.Combine(folder, "export.copy");
        LogFileCatalog.CopyTo(folder, "logfile_001.txt", copy);
        Assert.Equal("new session\n", File.ReadAllText(copy));

        Assert.True(LogFileCatalog.TryDelete(folder, "logfile.txt"));
        Assert.Null(LogFileCatalog.Find(folder, "logfile.txt"));
        Assert.Single(LogFileCatalog.Scan(folder));
    }

    [Fact]
    public void LongLogShowsOnlyItsNewest512KB()
    {
        var text = new string('a', 600 * 1024) + new string('b', 100);
        Write("logfile.txt", text, DateTime.UtcNow);
        var tail = LogFileCatalog.ReadTail(folder, "logfile.txt");
        Assert.Equal(512 * 1024, tail.Length);
        Assert.EndsWith(new string('b', 100), tail);
    }

    [Fact]
    public void OpenLogIsReadWhileTheSinkWritesIt()
    {
        var path = Path.Combine(folder, "logfile.txt");
        using var sink = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        sink.Write("line one\n"u8);
        sink.Flush();
        Assert.Equal("line one\n", LogFileCatalog.ReadTail(folder, "logfile.txt"));
    }

    [Theory]
    [InlineData("../logfile.txt")]
    [InlineData("notes.txt")]
    [InlineData("")]
    public void NamesOutsideTheLogsAreRefused(string name)
    {
        Assert.Throws<ArgumentException>(() => LogFileCatalog.ReadTail(folder, name));
        Assert.Throws<ArgumentException>(() => LogFileCatalog.TryDelete(folder, name));
    }

    [Fact]
    public void MissingFolderHasNoLogs()
    {
        Assert.Empty(LogFileCatalog.Scan(Path.Combine(folder, "absent")));
    }
}
