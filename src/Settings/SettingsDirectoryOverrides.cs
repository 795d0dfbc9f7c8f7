using System;
using System.IO;

namespace ZenbeTro.Settings
{
    /// <summary>
    /// Test-only redirection of the two settings roots - the per-device profile folder and
    /// the app settings folder - to caller-owned sandboxes, so tests never touch the real
    /// profile folders.
    ///
    /// Each key is an AppContext data value containing an absolute path. Absence means
    /// production behavior. A value that is not a rooted, non-blank path is an
    /// invalid operation.
    /// </summary>
    public static class SettingsDirectoryOverrides
    {
        /// <summary>Redirects the per-device profile folder.</summary>
        public const string DeviceSettingsDirectoryKey = "ZenbeTro.Test.DeviceSettingsDirectory";

        /// <summary>Redirects the app settings folder.</summary>
        public const string AppSettingsDirectoryKey = "ZenbeTro.Test.AppSettingsDirectory";

        internal static string? Read(string key)
        {
            // An absent key means production paths; only a set value is validated.
            object? data = AppContext.GetData(key);
            if (data == null)
            {
                return null;
            }

            // A non-string, blank or relative value throws instead of quietly falling back to the
            // real folders.
            if (data is not string path || string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
            {
                throw new InvalidOperationException(
                    $"Settings directory test seam '{key}' must be an absolute path.");
            }

            // Normalised so relative segments such as ".." resolve to one canonical sandbox path.
            return Path.GetFullPath(path);
        }
    }
}
