/*
 * Rewrites an existing device file in two passes. It reads and plans, runs an optional hook, then
 * reads and plans again, and writes only what the second plan produced. ReplaceExisting binds the
 * plan to OfflineLocalProfilePolicy.PlanLocalWrite, while ReplaceWithPlan accepts any PlanWrite. A
 * missing file or directory maps to Missing. Other read errors map to Corrupt, and other write
 * errors map to WriteFailed.
 */
using System;
using System.IO;
using System.Text;

namespace ZenbeTro.Settings;

/// <summary>
/// Replaces a device file's full contents with a revalidated, rewritten document.
/// A temp sibling plus an atomic swap keeps every read on either the old complete file or the new one.
/// </summary>
public static class OfflineDeviceFileReplace
{
    /// <summary>
    /// Plans a write from the current file contents, yielding the updated document when it changes.
    /// </summary>
    public delegate LocalProfileWriteOutcome PlanWrite(string json, out string? updatedJson);

    public static LocalProfileWriteOutcome ReplaceExisting(string filePath, ulong address,
        bool? disableDeviceCheck, int? allowedChargeDrop, Action? beforeRevalidate = null,
        bool? bufferedDischarge = null)
    {
        return ReplaceWithPlan(filePath,
            (String json, out String? updated) => OfflineLocalProfilePolicy.PlanLocalWrite(json, address,
                disableDeviceCheck, allowedChargeDrop, out updated, bufferedDischarge), beforeRevalidate);
    }

    public static LocalProfileWriteOutcome ReplaceWithPlan(string filePath, PlanWrite plan,
        Action? beforeRevalidate = null)
    {
        var json = ReadOrNull(filePath, out var outcome);
        if (json is null) return outcome;
        // Any result other than Changed returns at once, so the hook and the second read run only
        // when there is something to write.
        var first = plan(json, out var updated);
        if (first != LocalProfileWriteOutcome.Changed) return first;

        if (beforeRevalidate is not null) beforeRevalidate();
        // Rereading after the hook means a file that changed in the meantime is planned again from
        // its current contents. The first plan's output is discarded.
        var fresh = ReadOrNull(filePath, out outcome);
        if (fresh is null) return outcome;
        var second = plan(fresh, out var finalUpdated);
        if (second != LocalProfileWriteOutcome.Changed) return second;

        return ReplaceWithTempFile(filePath, finalUpdated);
    }

    /// <summary>
    /// Returns whether a file existed to delete. Errors from the deletion itself are not caught
    /// here.
    /// </summary>
    public static bool DeleteExisting(string filePath)
    {
        if (!File.Exists(filePath)) return false;
        File.Delete(filePath);
        return true;
    }

    private static string? ReadOrNull(string filePath, out LocalProfileWriteOutcome outcome)
    {
        try
        {
            // The outcome is set before reading, but callers look at it only when null comes back.
            outcome = LocalProfileWriteOutcome.Changed;
            return File.ReadAllText(filePath);
        }
        catch (FileNotFoundException)
        {
            outcome = LocalProfileWriteOutcome.Missing;
        }
        catch (DirectoryNotFoundException)
        {
            outcome = LocalProfileWriteOutcome.Missing;
        }
        catch (Exception)
        {
            outcome = LocalProfileWriteOutcome.Corrupt;
        }
        return null;
    }

    private static LocalProfileWriteOutcome ReplaceWithTempFile(string filePath, string? contents)
    {
        // The temp file sits in the target's directory, so File.Replace works within one volume.
        // The GUID in N format gives each call its own name.
        var tempPath = Path.Combine(Path.GetDirectoryName(filePath)!,
            $"{Path.GetFileName(filePath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew fails rather than overwriting an existing file with that name.
            // FileShare.None keeps other handles out while the bytes are written.
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Encodes as UTF-8 without a byte order mark.
                var bytes = new UTF8Encoding(false).GetBytes(contents!);
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes through to disk before the swap, so the file that
                // gets swapped in is complete.
                stream.Flush(true);
            }
            // If the target was removed after the reread, File.Replace throws
            // FileNotFoundException, which is reported as Missing. Passing null as the backup name
            // means no backup copy is kept.
            File.Replace(tempPath, filePath, null);
            return LocalProfileWriteOutcome.Changed;
        }
        catch (FileNotFoundException)
        {
            return LocalProfileWriteOutcome.Missing;
        }
        catch (DirectoryNotFoundException)
        {
            return LocalProfileWriteOutcome.Missing;
        }
        catch (Exception)
        {
            return LocalProfileWriteOutcome.WriteFailed;
        }
        finally
        {
            try
            {
                // After a successful swap the temp file no longer exists, and after a failure it
                // is removed here. Cleanup errors are swallowed so they cannot replace the outcome
                // already chosen.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
            catch (Exception)
            {
            }
        }
    }

}
