/*
 * User-facing text for the firmware update flow. Constants hold fixed labels, buttons and failure
 * messages, and small formatters insert a version number, device name or percentage into a
 * sentence. The formatters check nothing, so callers must pass values in the order and range they
 * should appear to the user.
 */
namespace ZenbeTro.Services.Firmware
{
    /// <summary>What the update says.</summary>
    public static class OtaText
    {
        public const string Title = "Firmware update";
        public const string SettingsSummary = "Check for and install updates for your Sysanix";

        public const string NotificationTitle = "Update for your Sysanix";
        /// <summary>
        /// Takes the version that is ready to install, not the one on the device.
        /// </summary>
        public static string NotificationText(int version) => $"Version {version} is ready to install. Click to open.";

        public const string NoDevice = "Connect to your Sysanix once, then come back here.";
        public const string Checking = "Looking for updates…";

        /// <summary>
        /// Joins name and version with a middle dot; DeviceVersion("Desk", 12) gives "Desk ·
        /// version 12".
        /// </summary>
        public static string DeviceVersion(string name, int version) => $"{name} · version {version}";
        /// <summary>
        /// Takes the version the device already has, since no newer one exists.
        /// </summary>
        public static string UpToDate(int version) => $"Your Sysanix is up to date (version {version}).";
        /// <summary>
        /// The new version comes first and the device's version second: Available(14, 12) says 14
        /// is ready and 12 is installed.
        /// </summary>
        public static string Available(int version, int current) => $"Version {version} is ready. Your Sysanix has version {current}.";
        public const string OwnerUpgrade = "Upgrade to a newer Sysanix with Bluetooth firmware updates.";
        public const string OwnerUpgradeOffer = "Verified Sysanix owners get 20% off the list price with a one-time upgrade coupon.";
        public const string OwnerUpgradeButton = "View owner upgrade offer";
        /// <summary>
        /// Same wording as ErrServer below.
        /// </summary>
        public const string CheckFailed = "Could not reach the update server. Check your internet connection.";
        public const string AlreadyRunning = "An update is already running. Please wait for it to finish.";
        public const string WaitingMode = "Your Sysanix is waiting for an update.";

        /// <summary>
        /// Covers the interrupted case when no release is known; Interrupted below is the variant
        /// that names the version to install.
        /// </summary>
        public const string InterruptedNoRelease
            = "An update on this Sysanix was interrupted, but no update could be found for it."
              + " Check your internet connection and try again.";
        /// <summary>
        /// Two interpolated strings joined with +, with the version only in the second sentence.
        /// </summary>
        public static string Interrupted(int version) => $"An update on this Sysanix was interrupted, so it is not working right now."
            + $" Install version {version} to finish it.";

        public const string ButtonUpdate = "Update now";
        public const string ButtonCheck = "Check again";
        public const string ButtonRetry = "Try again";
        public const string ButtonClose = "Close";
        public const string ButtonCancel = "Cancel";

        public const string ConfirmTitle = "Update your Sysanix?";
        /// <summary>
        /// Built from two literals joined at compile time into one sentence pair.
        /// </summary>
        public const string ConfirmText
            = "Keep this computer close to the Sysanix. It takes about 3 minutes, and your laptop keeps charging"
              + " during the update.";

        public const string Downloading = "Downloading the update…";

        /// <summary>The stages an update passes through.</summary>
        public const string StageConnecting = "Connecting to the Sysanix…";
        public const string StageChecking = "Checking the Sysanix…";
        /// <summary>
        /// The percent is inserted as given, without rounding or clamping: 37 gives "Sending the
        /// update… 37%".
        /// </summary>
        public static string StageTransferring(int percent) => $"Sending the update… {percent}%";
        public const string StageEntering = "Getting the Sysanix ready…";
        public const string StageRestarting = "Restarting the Sysanix…";
        public const string StageVerifying = "Checking the new version…";

        /// <summary>
        /// Takes the version the device has after the update, not the one it started from.
        /// </summary>
        public static string Done(int version) => $"Done. Your Sysanix now has version {version}.";
        /// <summary>
        /// Like LeaveText, this tells the user that the device keeps waiting after a stop or
        /// failure and the update can be tried again.
        /// </summary>
        public const string FailedHint = "You can try again. Until an update finishes, the Sysanix waits for it and keeps the power on.";
        public const string KeepClose = "Keep this computer close to the Sysanix.";

        /// <summary>
        /// LeaveTitle, LeaveText, LeaveStop and LeaveStay make up one prompt that chooses between
        /// stopping the update and keeping it running.
        /// </summary>
        public const string LeaveTitle = "Update in progress";
        public const string LeaveText = "Closing now stops the update. The Sysanix waits, and you can try again later.";
        public const string LeaveStop = "Stop update";
        public const string LeaveStay = "Keep going";

        /// <summary>The badge shown while a newer version is waiting.</summary>
        public static string Badge(int version) => $"Version {version} is ready to install";

        // Failures.
        public const string ErrInvalidImage = "The update file is damaged or not meant for Sysanix.";
        /// <summary>
        /// Failure messages share the Err prefix except NoBluetoothUpdates, and ErrServer repeats
        /// CheckFailed word for word.
        /// </summary>
        public const string ErrNotConnected = "The Sysanix is not connected.";
        public const string ErrDisconnected = "The connection to the Sysanix dropped.";
        public const string ErrTimeout = "The Sysanix stopped answering.";
        public const string ErrTransport = "Bluetooth problem. Check that Bluetooth is on and the Sysanix is close.";
        public const string ErrServer = "Could not reach the update server. Check your internet connection.";
        public const string ErrProtocol = "The Sysanix answered something unexpected.";
        public const string NoBluetoothUpdates = "This Sysanix doesn’t support Bluetooth firmware updates.";
        public const string ErrPin = "This Sysanix is protected by a PIN. Enter the PIN and try again.";
        public const string ErrWrongProduct = "This update is for a different Sysanix model.";
        public const string ErrRejected = "The Sysanix refused this update.";
        public const string ErrVerify = "The update arrived damaged. Try the update again.";
    }
}
