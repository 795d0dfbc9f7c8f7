using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZenbeTro.Services.Analytics
{
    /// <summary>
    /// Remembers whether the user has agreed to send anonymous usage analytics, in privacy.json.
    /// </summary>
    public sealed class AnalyticsConsent
    {
        internal const string FileName = "privacy.json";
        internal const string PropertyName = "analyticsConsentGranted";

        private readonly string _path;
        private readonly Action<string> _log;

        // Both fields are guarded by _gate, which is never held across an await. The
        // file write takes _writeGate instead, so two writes land in the order their
        // values change and a read during one sees the new value.
        private readonly object _gate = new();
        private readonly SemaphoreSlim _writeGate = new(1, 1);
        private bool _granted;
        /// <summary>
        /// Starts true because the value just read from disk, or the first-run default, needs no
        /// save.
        /// </summary>
        private bool _persisted = true;

        /// <summary>Raised, on any thread, when the user changes the setting.</summary>
        public event Action<bool>? Changed;

        /// <param name="path">The consent file. Use <see cref="DefaultPath"/> in the app.</param>
        public AnalyticsConsent(string path, Action<string>? log = null)
        {
            _path = path ?? throw new ArgumentNullException(nameof(path));
            _log = log ?? (_ => { });
            // Reads synchronously in the constructor, so the stored answer is known before any
            // caller asks.
            _granted = ReadStoredAnswer(_path, _log);
        }

        internal static string? FolderOverride { get; set; }

        public static string DefaultPath =>
            Path.Combine(FolderOverride ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "ZenbeTro", FileName);

        public bool IsGranted { get { lock (_gate) return _granted; } }
        public bool IsSaved { get { lock (_gate) return _persisted; } }

        /// <summary>Records the user's answer and saves it. Safe to call from any thread.</summary>
        public Task<ConsentSaveStatus> SetGrantedAsync(bool granted)
        {
            bool changed;
            lock (_gate)
            {
                changed = _granted != granted;
                _granted = granted;
                // A repeat of the same answer returns early only when it is already on disk; after
                // a failed save it triggers another write.
                if (!changed && _persisted)
                    return Task.FromResult(ConsentSaveStatus.Unchanged);
            }
            if (changed)
            {
                _log("Analytics consent changed by user: " + (granted ? "on" : "off"));
                // Raised outside the lock so handlers may read IsGranted without deadlocking.
                Changed?.Invoke(granted);
            }
            return SaveCurrentAnswerAsync();
        }

        /// <summary>
        /// Reads a stored answer: no file or no property means granted, a property is
        /// followed, and malformed input reads as opted out.
        /// </summary>
        internal static bool InterpretStoredAnswer(string? json)
        {
            if (json == null) return true;
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                JsonElement root = document.RootElement;
                // Valid JSON that is not an object, such as an array or a bare value, counts as
                // opted out.
                if (root.ValueKind != JsonValueKind.Object) return false;
                // An object without the property means granted; with it, only the literal true
                // grants, so false, null or "true" as text all opt out.
                return !root.TryGetProperty(PropertyName, out JsonElement value) ||
                       value.ValueKind == JsonValueKind.True;
            }
            catch (JsonException) { return false; }
        }

        /// <summary>Missing file: first run, granted. Unreadable: off.</summary>
        private static bool ReadStoredAnswer(string path, Action<string> log)
        {
            string? text;
            try { text = File.ReadAllText(path); }
            catch (FileNotFoundException) { return true; }
            catch (DirectoryNotFoundException) { return true; }
            catch (Exception e)
            {
                // Any other read failure, such as access denied, turns analytics off for this
                // session without changing the file.
                log($"Analytics consent: could not read {path} - analytics off for this session ({e.Message})");
                return false;
            }
            return InterpretStoredAnswer(text);
        }

        private async Task<ConsentSaveStatus> SaveCurrentAnswerAsync()
        {
            await _writeGate.WaitAsync().ConfigureAwait(false);
            try
            {
                bool value;
                // The value is read only once the write gate is held, so the latest answer is what
                // reaches disk.
                lock (_gate) value = _granted;
                try
                {
                    await WriteAtomicallyAsync(_path, value).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _log("Analytics consent: could not save choice - " + e.Message);
                    lock (_gate) _persisted = false;
                    return ConsentSaveStatus.NotSaved;
                }
                lock (_gate)
                {
                    // When the answer changed during the write, Changed is returned and the
                    // setting stays unsaved until a later call writes it.
                    _persisted = value == _granted;
                    return _persisted ? ConsentSaveStatus.Saved : ConsentSaveStatus.Changed;
                }
            }
            finally { _writeGate.Release(); }
        }

        private static async Task WriteAtomicallyAsync(string path, bool granted)
        {
            string? folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

            // Writing to a side file and then moving it over the target means a crash leaves the
            // old file or the new one, never half of one.
            string temporary = path + ".tmp";
            var answer = new Dictionary<string, bool> { [PropertyName] = granted };
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(answer);
            try
            {
                using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write,
                                                   FileShare.None, 4096,
                                                   FileOptions.WriteThrough | FileOptions.Asynchronous))
                {
                    await stream.WriteAsync(bytes).ConfigureAwait(false);
                    // Flush(true) pushes the bytes to disk before the move makes the file visible.
                    stream.Flush(true);
                }
                File.Move(temporary, path, overwrite: true);
            }
            catch
            {
                // A failed write leaves no stray .tmp file behind, and the error still reaches the
                // caller.
                TryDelete(temporary);
                throw;
            }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
