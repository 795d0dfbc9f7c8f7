using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZenbeTro.Settings;

namespace ZenbeTro.Services.History;

/// <summary>
/// The persisted charge/discharge log. The app watches the battery and records every change of
/// state. The live session's measurements ride alongside in <c>charge-session-live.json</c>.
/// </summary>
/// <remarks>
/// <para>Thin I/O over the pure <see cref="ChargeEventLog"/> and <see cref="ChargeSessionAccumulator"/>.
/// Corrupt, unreadable or missing files all start empty rather than blocking startup — the battery
/// is still watched either way. <see cref="ChargeEventUploader"/> reads the cursors off the main
/// thread, so every access goes through one lock.</para>
/// </remarks>
internal sealed class ChargeEventStore
{
    /// <summary>
    /// All three files live in the one folder passed to the constructor.
    /// </summary>
    internal const string FileName = "charge-events.json";

    /// <summary>
    /// The per-device upload cursors — a JSON map of deviceId → last-uploaded event, as integer
    /// unix MILLISECONDS (numbers, not ISO strings). Kept apart from <see cref="FileName"/>.
    /// </summary>
    internal const string CursorFileName = "charge-events-uploaded.json";

    /// <summary>The live session's measurements, kept between restarts.</summary>
    internal const string LiveFileName = "charge-session-live.json";

    /// <summary>How often the live session is written to disk mid-stretch.</summary>
    internal static readonly TimeSpan LiveSaveInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// A test override directory takes precedence over the user's application data folder.
    /// </summary>
    private static readonly Lazy<ChargeEventStore> SharedStore = new(() => new ChargeEventStore(
        SettingsDirectoryOverrides.Read("ZenbeTro.Test.AppSettingsDirectory")
        ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ZenbeTro")));

    /// <summary>The process-wide store, folder-resolved lazily on first use.</summary>
    internal static ChargeEventStore Shared => SharedStore.Value;

    /// <summary>
    /// Raised outside the lock, and only after a change has actually been recorded.
    /// </summary>
    internal event Action? Changed;

    private readonly string folder;
    private ChargeEventLog? log;
    private Dictionary<string, long>? cursors;

    /// <summary>The measurements accumulating for the current stretch.</summary>
    private ChargeSessionAccumulator? live;

    /// <summary>When the live session last reached the disk.</summary>
    private DateTimeOffset? liveSavedAt;
    private readonly object gate = new();
    /// <summary>
    /// A fresh array is made on every change, so a reader that holds an earlier array never sees it
    /// altered underneath.
    /// </summary>
    private ChargeEvent[] snapshot = [];

    internal ChargeEventStore(string folder) => this.folder = folder;

    private string LogFile => Path.Combine(folder, FileName);
    private string CursorFile => Path.Combine(folder, CursorFileName);
    private string LiveFile => Path.Combine(folder, LiveFileName);

    /// <summary>The measurements accumulated so far for the current stretch, for the live bar.</summary>
    internal ChargeSessionStats? LiveStats
    {
        // Returns a copy of the stats, so the caller cannot alter the running tally.
        get { lock (gate) { EnsureLoaded(); return live!.Snapshot(); } }
    }

    /// <summary>Folds one power reading into the live session, persisting at most once a minute.</summary>
    /// <remarks>Owns the pacing because the accumulator is pure and cannot.</remarks>
    internal void AddPowerSample(
        DateTimeOffset at, double volts, double amps, double? healthPct)
    {
        lock (gate)
        {
            EnsureLoaded();
            if (!live!.AddPower(at, volts, amps, healthPct)) return; // a rejected reading persists nothing
            // A reading earlier than the last save counts as a clock jump and is written straight
            // away instead of waiting out the interval.
            if (liveSavedAt is { } last && at >= last && at - last < LiveSaveInterval) return;
            liveSavedAt = at;
            WriteAtomically(LiveFile, live!.Encode());
        }
    }

    /// <summary>The recorded changes of state, oldest first.</summary>
    internal IReadOnlyList<ChargeEvent> Events
    {
        get { lock (gate) { EnsureLoaded(); return snapshot; } }
    }

    /// <summary>Adds one change of state; returns false when it's redundant with the last recorded one.</summary>
    internal bool Record(ChargeEvent added)
    {
        lock (gate)
        {
            EnsureLoaded();
            // The running stats are stamped onto the event that closes the stretch before they are
            // reset, so every stop or start carries the measurements of the stretch it ended.
            if (!log!.Record(added with { Session = live!.Snapshot() })) return false;
            // The snapshot is refreshed before the lock is released, so readers see the new event
            // together with the reset live tally.
            snapshot = log.Events.ToArray();
            live!.Reset();
            liveSavedAt = null;
            WriteAtomically(LogFile, log.Encode());
            // The live file is rewritten now, otherwise a restart would fold the previous
            // stretch's readings back into the new one.
            WriteAtomically(LiveFile, live.Encode());
        }
        // Invoked outside the lock, so handlers can read the store without deadlocking.
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// How far a device's history reaches on the server (<c>POST /api/sysanix/charge-events</c>'s
    /// <c>uploaded_through</c>, Unix milliseconds) — the last event this device confirmed. <c>null</c>
    /// until one uploads, meaning everything in the window is still pending. Read off the main thread
    /// by the uploader.
    /// </summary>
    internal DateTimeOffset? UploadedThrough(string deviceId)
    {
        // A missing or empty device id reads as never uploaded and is never written to the cursor
        // file.
        if (string.IsNullOrEmpty(deviceId)) return null;
        lock (gate)
        {
            EnsureCursors();
            return cursors!.TryGetValue(deviceId, out var millis)
                ? DateTimeOffset.FromUnixTimeMilliseconds(millis)
                : null;
        }
    }

    /// <summary>Where a device's history has reached on the server, kept so the next upload asks only for what's new.</summary>
    internal void SetUploadedThrough(string deviceId, DateTimeOffset through)
    {
        if (string.IsNullOrEmpty(deviceId)) return;
        lock (gate)
        {
            EnsureCursors();
            cursors![deviceId] = through.ToUnixTimeMilliseconds();
            // The whole cursor map is rewritten on every update.
            WriteAtomically(CursorFile, JsonSerializer.Serialize(cursors));
        }
    }

    private void EnsureLoaded()
    {
        if (log is not null) return;
        // A null or undecodable file gives an empty log and an empty accumulator.
        log = ChargeEventLog.Decode(ReadOrNull(LogFile));
        snapshot = log.Events.ToArray();
        live = ChargeSessionAccumulator.Decode(ReadOrNull(LiveFile));
    }

    // Malformed JSON gets the same treatment as a missing file — start empty rather than
    // throwing.
    private void EnsureCursors()
    {
        if (cursors is not null) return;
        try
        {
            // A file holding the JSON literal null deserialises to null, and that also falls back
            // to an empty map.
            cursors = JsonSerializer.Deserialize<Dictionary<string, long>>(
                          ReadOrNull(CursorFile) ?? "{}") ?? [];
        }
        catch (JsonException)
        {
            cursors = [];
        }
    }

    /// <remarks>Nulls — rather than empty text — for an absent or unreadable file, so the decoders can tell "no file" from "a file with nothing in it".</remarks>
    private static string? ReadOrNull(string path)
    {
        // Only I/O and permission failures are caught here; any other exception still propagates.
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <remarks>The directory is created on first write rather than assumed to exist.</remarks>
    private void WriteAtomically(string path, string text)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            // Writing to a temporary file and then renaming it means a crash mid-write leaves the
            // old file intact rather than a truncated one.
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Unwritable disk — the next change tries again
        }
    }
}
