/*
 * Checks a JSON manifest for a newer release, then downloads, verifies and launches the matching
 * installer. CheckForUpdatesAsync fetches the manifest from ManifestUrl or a Google Drive file ID,
 * compares its version with the running assembly and picks the download entry for the process
 * architecture. The dialog then passes that entry to DownloadAndInstallAsync. That method streams
 * the file into a temp folder while raising DownloadProgressChanged, checks its SHA-256 hash, runs
 * the installer check, and starts the installer elevated before shutting the application down. One
 * HttpClient owned by each instance serves all requests and is released by Dispose.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ZenbeTro.Services.Updates
{
    /// <summary>
    /// Service for checking and downloading updates from Google Drive.
    /// </summary>
    public class GoogleDriveUpdateService : IDisposable
    {
        // Google Drive direct download URL format
        private const string GoogleDriveDownloadUrl = "https://drive.google.com/uc?export=download&id={0}";
        /// <summary>
        /// The confirm form is used for installer files; the plain form above is used only for the
        /// manifest.
        /// </summary>
        private const string GoogleDriveConfirmUrl = "https://drive.google.com/uc?export=download&confirm=t&id={0}";

        /// <summary>
        /// Shared by manifest and installer requests, so its Timeout and User-Agent apply to both.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// A fixed subfolder of the user's temp directory, created by the constructor if absent;
        /// installers are written here and left in place after a launch.
        /// </summary>
        private readonly string _downloadFolder;
        private bool _disposed;

        /// <summary>
        /// Google Drive file ID for the update manifest.
        /// This should be set to your manifest file's Google Drive share ID.
        /// Example: "1ABC123xyz" from https://drive.google.com/file/d/1ABC123xyz/view
        /// </summary>
        public static string ManifestFileId { get; set; } = "";

        /// <summary>
        /// Alternative: Direct URL to the manifest.
        /// Use this if hosting on a different server instead of Google Drive.
        /// </summary>
        public static string ManifestUrl { get; set; } = "";

        /// <summary>
        /// Event raised during download to report progress.
        /// </summary>
        public event EventHandler<DownloadProgressEventArgs> DownloadProgressChanged;

        /// <summary>
        /// Event raised when update check completes.
        /// </summary>
        public event EventHandler<UpdateCheckResult> UpdateCheckCompleted;

        /// <summary>
        /// Each instance creates its own HttpClient and makes sure the download folder exists; a
        /// directory creation error would surface from this constructor.
        /// </summary>
        public GoogleDriveUpdateService()
        {
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(30) // Allow for large file downloads
            };
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "ZenbeTro-Updater");

            // Create download folder in temp directory
            _downloadFolder = Path.Combine(Path.GetTempPath(), "SysanixUpdates");
            if (!Directory.Exists(_downloadFolder))
            {
                Directory.CreateDirectory(_downloadFolder);
            }
        }

        /// <summary>
        /// Check if an update is available.
        /// </summary>
        public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
        {
            // CurrentVersion is filled first so that even failed results carry it; Success stays
            // false on every early return.
            var result = new UpdateCheckResult
            {
                CurrentVersion = GetCurrentVersion(),
                Success = false
            };

            try
            {
                ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: Checking for updates...");

                // Get manifest URL
                string manifestUrl = GetManifestUrl();
                // Null when neither ManifestUrl nor ManifestFileId is set, which ends the check
                // without a network call.
                if (string.IsNullOrEmpty(manifestUrl))
                {
                    result.ErrorMessage = "Update manifest URL not configured";
                    ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: {result.ErrorMessage}");
                    return result;
                }

                // Download manifest
                string manifestJson = await _httpClient.GetStringAsync(manifestUrl);
                var manifest = JsonConvert.DeserializeObject<UpdateManifest>(manifestJson);

                // Json.NET returns null for empty input or the JSON literal null, and this branch
                // reports that as a parse failure.
                if (manifest == null)
                {
                    result.ErrorMessage = "Failed to parse update manifest";
                    ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: {result.ErrorMessage}");
                    return result;
                }

                result.Manifest = manifest;

                // Parse latest version
                if (!Version.TryParse(manifest.NumericVersion, out var latestVersion))
                {
                    // Try parsing the version string directly
                    if (!Version.TryParse(manifest.Version.Split('-')[0], out latestVersion))
                    {
                        // Reached only after both NumericVersion and the part of Version before
                        // the first '-' fail to parse; "2.1.0-beta" parses as 2.1.0, while a value
                        // such as "latest" ends here.
                        result.ErrorMessage = $"Invalid version format in manifest: {manifest.Version}";
                        ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: {result.ErrorMessage}");
                        return result;
                    }
                }

                result.LatestVersion = latestVersion;
                result.UpdateAvailable = latestVersion > result.CurrentVersion;

                // Get download info for current platform
                string platform = GetCurrentPlatform();
                // An arm64 process without an arm64 entry gets the x64 entry; with neither entry,
                // PlatformDownload stays null and the dialog reports no download.
                if (manifest.Downloads.TryGetValue(platform, out var downloadInfo))
                {
                    result.PlatformDownload = downloadInfo;
                }
                else if (manifest.Downloads.TryGetValue("x64", out downloadInfo))
                {
                    // Fallback to x64 if platform-specific not found
                    result.PlatformDownload = downloadInfo;
                }

                result.Success = true;
                ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: Current={result.CurrentVersion}, Latest={result.LatestVersion}, UpdateAvailable={result.UpdateAvailable}");

                // Raised only on a successful check; failures come back solely through the
                // returned result's ErrorMessage.
                UpdateCheckCompleted?.Invoke(this, result);
                return result;
            }
            catch (HttpRequestException ex)
            {
                result.ErrorMessage = $"Network error checking for updates: {ex.Message}";
                ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: {result.ErrorMessage}");
                return result;
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its Timeout as a TaskCanceledException too, so cancellation
                // and timeout share this message.
                result.ErrorMessage = "Update check was cancelled or timed out";
                ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: {result.ErrorMessage}");
                return result;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = $"Error checking for updates: {ex.Message}";
                ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: {result.ErrorMessage}");
                return result;
            }
        }

        /// <summary>
        /// Download and install the update.
        /// Returns true if update was initiated successfully (app will shut down).
        /// </summary>
        public async Task<bool> DownloadAndInstallAsync(DownloadInfo downloadInfo, Version version, CancellationToken cancellationToken = default)
        {
            // Every failure in this method, including cancellation, is reported as false rather
            // than thrown.
            if (downloadInfo == null)
            {
                ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: No download info provided");
                return false;
            }

            // Declared outside the try so the catch blocks can delete a partial file; it stays
            // null when a failure comes before the path is built.
            string downloadPath = null;

            try
            {
                ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: Starting download of {downloadInfo.FileName}");

                // Get download URL
                string downloadUrl;
                // A direct Url takes precedence over a Google Drive FileId.
                if (!string.IsNullOrEmpty(downloadInfo.Url))
                {
                    downloadUrl = downloadInfo.Url;
                    ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: Using direct download URL");
                }
                else if (!string.IsNullOrEmpty(downloadInfo.FileId))
                {
                    downloadUrl = string.Format(GoogleDriveConfirmUrl, downloadInfo.FileId);
                    ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: Using Google Drive file ID");
                }
                else
                {
                    ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: No download URL or file ID provided");
                    return false;
                }

                // Prepare download path
                string fileName = !string.IsNullOrEmpty(downloadInfo.FileName)
                    ? downloadInfo.FileName
                    : "ZenbeTro-Setup.exe";
                // The manifest's FileName is combined with the temp folder; when none is given, a
                // fixed installer name is used.
                downloadPath = Path.Combine(_downloadFolder, fileName);

                // Delete existing file if present
                if (File.Exists(downloadPath))
                {
                    // Removes a file left by an earlier attempt with the same name before a fresh
                    // one is written.
                    File.Delete(downloadPath);
                }

                // Download with progress
                await DownloadFileWithProgressAsync(downloadUrl, downloadPath, downloadInfo.FileSize, cancellationToken);

                // Verify hash; an entry without one is refused
                ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: Verifying file integrity...");
                if (string.IsNullOrEmpty(downloadInfo.Sha256) || !VerifyFileHash(downloadPath, downloadInfo.Sha256))
                {
                    ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: File hash verification failed");
                    // Deleted here directly because this path returns false without reaching the
                    // catch blocks that clean up.
                    File.Delete(downloadPath);
                    return false;
                }
                ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: File integrity verified");

                // Verify the installer's signature and version; a failure throws and is cleaned up below
                await Task.Run(() => InstallerTrust.Verify(downloadPath, InstallerUpdateService.Executable, InstallerUpdateService.Normalize(version)), cancellationToken);

                // Launch installer
                ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: Launching installer: {downloadPath}");
                // Runs only after both checks pass; LaunchInstaller rethrows a start failure,
                // which the catch below turns into false plus a deleted file.
                LaunchInstaller(downloadPath);

                return true;
            }
            catch (OperationCanceledException)
            {
                ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: Download was cancelled");
                CleanupDownload(downloadPath);
                return false;
            }
            catch (Exception ex)
            {
                ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: Error during download/install: {ex.Message}");
                CleanupDownload(downloadPath);
                return false;
            }
        }

        /// <summary>
        /// Get the current assembly version.
        /// </summary>
        public Version GetCurrentVersion()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var version = assembly.GetName().Version;
                return version ?? new Version(1, 0, 0, 0);
            }
            catch
            {
                return new Version(1, 0, 0, 0);
            }
        }

        /// <summary>
        /// Detect the current platform architecture.
        /// </summary>
        public static string GetCurrentPlatform()
        {
            var architecture = RuntimeInformation.ProcessArchitecture;
            // Any other architecture, for example Arm, maps to x64 just like X64 itself.
            return architecture switch
            {
                Architecture.X64 => "x64",
                Architecture.X86 => "x86",
                Architecture.Arm64 => "arm64",
                _ => "x64" // Default to x64
            };
        }

        /// <summary>
        /// Get the manifest URL based on configured method.
        /// </summary>
        private string GetManifestUrl()
        {
            // ManifestUrl wins when both static settings are set; otherwise the Drive file ID is
            // formatted into the plain download form.
            if (!string.IsNullOrEmpty(ManifestUrl))
            {
                ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: Using direct manifest URL");
                return ManifestUrl;
            }

            if (!string.IsNullOrEmpty(ManifestFileId))
            {
                ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: Using Google Drive file ID");
                return string.Format(GoogleDriveDownloadUrl, ManifestFileId);
            }

            return null;
        }

        /// <summary>
        /// Download a file with progress reporting.
        /// </summary>
        private async Task DownloadFileWithProgressAsync(string url, string destinationPath, long expectedSize, CancellationToken cancellationToken)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed in 8 KB
            // chunks instead of being buffered whole in memory.
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A non-success status throws HttpRequestException, which the caller's general catch
            // turns into false.
            response.EnsureSuccessStatusCode();

            // Content-Length takes precedence over the manifest's FileSize; if both are missing or
            // zero, the percentage below stays 0.
            var totalBytes = response.Content.Headers.ContentLength ?? expectedSize;
            var buffer = new byte[8192];
            long bytesRead = 0;

            using var contentStream = await response.Content.ReadAsStreamAsync();
            using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

            // MinValue makes the first chunk report at once; later reports wait at least 100 ms.
            var lastProgressReport = DateTime.MinValue;
            int read;

            while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, read, cancellationToken);
                bytesRead += read;

                // Report progress at most every 100ms
                if ((DateTime.Now - lastProgressReport).TotalMilliseconds >= 100)
                {
                    // For example, 5,242,880 of 10,485,760 bytes gives 50.0.
                    var progress = totalBytes > 0 ? (double)bytesRead / totalBytes * 100 : 0;
                    DownloadProgressChanged?.Invoke(this, new DownloadProgressEventArgs
                    {
                        BytesReceived = bytesRead,
                        TotalBytes = totalBytes,
                        ProgressPercentage = progress
                    });
                    lastProgressReport = DateTime.Now;
                }
            }

            // Final progress report
            DownloadProgressChanged?.Invoke(this, new DownloadProgressEventArgs
            {
                BytesReceived = bytesRead,
                TotalBytes = totalBytes,
                ProgressPercentage = 100
            });
        }

        /// <summary>
        /// Verify file hash (SHA256).
        /// </summary>
        private bool VerifyFileHash(string filePath, string expectedHash)
        {
            try
            {
                using var sha256 = SHA256.Create();
                using var stream = File.OpenRead(filePath);
                var hash = sha256.ComputeHash(stream);
                // Builds lowercase hex from BitConverter output with the dashes removed, so bytes
                // AB 01 become "ab01"; the expected value is lower-cased as well, so the case used
                // in the manifest does not matter.
                var hashString = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                return hashString.Equals(expectedHash.ToLowerInvariant());
            }
            catch (Exception ex)
            {
                ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: Error verifying hash: {ex.Message}");
                // A read error counts as a mismatch, so the caller deletes the file and returns
                // false.
                return false;
            }
        }

        /// <summary>
        /// Launch the installer and shut down the application.
        /// </summary>
        private void LaunchInstaller(string installerPath)
        {
            try
            {
                // Use UseShellExecute to properly elevate if needed
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = installerPath,
                    UseShellExecute = true,
                    Verb = "runas" // Request elevation if needed
                };

                // UseShellExecute is required for the runas verb; if elevation is declined,
                // Process.Start throws, and the exception is logged and rethrown below.
                System.Diagnostics.Process.Start(startInfo);
                ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: Installer launched, shutting down application");

                // Shut down the current application
                System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                {
                    // Shutdown must run on the UI thread, so it is marshalled through the
                    // application's dispatcher; without a current application nothing is shut
                    // down.
                    System.Windows.Application.Current?.Shutdown();
                });
            }
            catch (Exception ex)
            {
                ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: Error launching installer: {ex.Message}");
                // Rethrown so that DownloadAndInstallAsync reports failure and deletes the
                // installer.
                throw;
            }
        }

        /// <summary>
        /// Clean up downloaded files.
        /// </summary>
        private void CleanupDownload(string downloadPath)
        {
            try
            {
                // Tolerates a null path from failures that happen before the path was built, and a
                // file that was never created.
                if (!string.IsNullOrEmpty(downloadPath) && File.Exists(downloadPath))
                {
                    File.Delete(downloadPath);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so cleanup never replaces the original failure.
                ZenbeTro.Helpers.LoggingHelper.Log($"GoogleDriveUpdateService: Error cleaning up download: {ex.Message}");
            }
        }

        public void Dispose()
        {
            // Repeat calls do nothing; only the HttpClient is released, and the temp folder stays.
            if (!_disposed)
            {
                _httpClient?.Dispose();
                _disposed = true;
            }
        }
    }

    /// <summary>
    /// Event args for download progress.
    /// </summary>
    public class DownloadProgressEventArgs : EventArgs
    {
        public long BytesReceived { get; set; }
        public long TotalBytes { get; set; }
        public double ProgressPercentage { get; set; }
        /// <summary>
        /// Converts bytes to megabytes with one decimal, so 5,242,880 of 10,485,760 gives "5.0 MB /
        /// 10.0 MB"; without a known total, only the received amount is shown.
        /// </summary>
        public string FormattedProgress => TotalBytes > 0
            ? $"{BytesReceived / 1024.0 / 1024.0:F1} MB / {TotalBytes / 1024.0 / 1024.0:F1} MB"
            : $"{BytesReceived / 1024.0 / 1024.0:F1} MB";
    }
}
