using System.Globalization;
using System.IO;
using System.Text;

namespace ZenbeTro.Services.Logs;

/// <summary>
/// The log files LoggerManager's rolling file sink writes (logfile*.txt) in one folder: listing,
/// reading the newest part, copying and deleting them. Every name must be a bare log file name,
/// so nothing outside the folder is touched.
/// </summary>
public static class LogFileCatalog
{
    private const string FilePrefix = "logfile";
    private const string FileExtension = ".txt";
    private const string SearchPattern = FilePrefix + "*" + FileExtension;

    /// <summary>
    /// Bytes kept from the end of a large log: 524288 is 512 KB, as the viewer tells the user.
    /// </summary>
    private const long TailBytes = 524288L;

    /// <summary>%LOCALAPPDATA%\ZenbeTro\logs, beside the app's other local state.</summary>
    public static string DefaultDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZenbeTro", Constants.DefaultLogDirectoryPath);

    /// <summary>
    /// The log files in the folder, newest write first; a folder that does not exist yet holds
    /// none.
    /// </summary>
    public static IReadOnlyList<LogFileEntry> Scan(string directory)
    {
        if (!Directory.Exists(directory)) return Array.Empty<LogFileEntry>();
        return new DirectoryInfo(directory).GetFiles(SearchPattern)
            .Select(ToEntry)
            .OrderByDescending(entry => entry.LastWriteUtc)
            .ToList();
    }

    /// <summary>The file's current entry, or null when it no longer exists.</summary>
    public static LogFileEntry? Find(string directory, string name)
    {
        var file = new FileInfo(PathFor(directory, name));
        return file.Exists ? ToEntry(file) : null;
    }

    /// <summary>
    /// The file's text, only its newest 512 KB when it is longer. The sink keeps the current file
    /// open for writing, so it is read with sharing.
    /// </summary>
    public static string ReadTail(string directory, string name)
    {
        using var stream = OpenShared(PathFor(directory, name));
        if (stream.Length > TailBytes) stream.Seek(-TailBytes, SeekOrigin.End);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>Writes a copy of the log to <paramref name="destination"/>, replacing any file there.</summary>
    public static void CopyTo(string directory, string name, string destination)
    {
        using var source = OpenShared(PathFor(directory, name));
        using var target = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
        source.CopyTo(target);
    }

    /// <summary>False when the file could not be deleted, for example while the sink holds it.</summary>
    public static bool TryDelete(string directory, string name)
    {
        var path = PathFor(directory, name);
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static long TotalBytes(IEnumerable<LogFileEntry> files) => files.Sum(file => file.Length);

    /// <summary>Binary units with at most one decimal, for example 524288 gives "512 KB".</summary>
    public static string FormatSize(long bytes)
    {
        if (bytes < 1024) return bytes.ToString(CultureInfo.CurrentCulture) + " B";
        double size = bytes / 1024.0;
        foreach (var unit in new[] { "KB", "MB" })
        {
            if (size < 1024) return size.ToString("0.#", CultureInfo.CurrentCulture) + " " + unit;
            size /= 1024;
        }
        return size.ToString("0.#", CultureInfo.CurrentCulture) + " GB";
    }

    private static LogFileEntry ToEntry(FileInfo file)
    {
        // A file system that keeps no creation time reports the file-time epoch (1601).
        DateTime created = file.CreationTimeUtc;
        return new LogFileEntry(file.Name, file.Length, file.LastWriteTimeUtc,
            created > DateTime.FromFileTimeUtc(0) ? created : null);
    }

    private static FileStream OpenShared(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    private static string PathFor(string directory, string name)
    {
        // A path, a separator or any other kind of file is refused: only logfile*.txt in this folder.
        if (string.IsNullOrEmpty(name)
            || name != Path.GetFileName(name)
            || name.IndexOfAny(new[] { '/', '\\' }) >= 0
            || !name.StartsWith(FilePrefix, StringComparison.OrdinalIgnoreCase)
            || !name.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Not a log file of this folder: " + name, nameof(name));
        }
        return Path.Combine(directory, name);
    }
}
