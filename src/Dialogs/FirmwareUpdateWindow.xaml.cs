/*
 * Checks the connected device's firmware against an update server, offers any release found and
 * installs it over Bluetooth in one window. Present keeps a single instance in Current on the UI
 * thread. Refresh starts a cancellable check that repairs a device stranded in update mode,
 * inspects the device after borrowing the app's connection, or asks for a connection. ShowRelease
 * stores the offer in pending for ConfirmedUpdate. An automatically opened window stays hidden
 * until it has something to offer; until then SilentClose turns failures into a logged close. Each
 * screen is built through ResetTexts, SetLook, SetStatus and SetAction, which also raise
 * StateChanged for the command-line self-test, and a process-wide flag allows one install at a
 * time.
 */
using ZenbeTro.Helpers;
using ZenbeTro.Services.Firmware;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ZenbeTro.Dialogs
{
    /// <summary>Firmware update helper for the connected Sysanix. When opened automatically it
    /// stays hidden and closes by itself when there is nothing to do.</summary>
    public partial class FirmwareUpdateWindow : Window
    {
        /// <summary>
        /// The one open instance. Present sets it and uses it to refuse a second window;
        /// Window_Closing and CloseWindow clear it only while it still points at this window.
        /// </summary>
        public static FirmwareUpdateWindow? Current { get; private set; }
        private readonly FirmwareUpdateChecker checker = FirmwareUpdateChecker.Instance;
        /// <summary>
        /// Token source for whichever check or install is running. Refresh and ConfirmedUpdate
        /// cancel the old one before replacing it, so a superseded task sees cancellation at its
        /// next check and stops writing to the window.
        /// </summary>
        private CancellationTokenSource? cts;
        /// <summary>
        /// The offer made by ShowRelease. ResetTexts clears it, so it only survives while the offer
        /// screen is the latest content; ConfirmedUpdate copies it into a local before its own
        /// ResetTexts runs.
        /// </summary>
        private Pending? pending;
        private Action? action;
        /// <summary>
        /// Runs at most once: ConfirmYes_Click clears it before invoking, and ConfirmNo_Click drops
        /// it.
        /// </summary>
        private Action? confirmYes;
        /// <summary>
        /// True while the window is a hidden background check. It decides whether "nothing to
        /// install" and failures close quietly, and it is cleared once the user asks to see the
        /// window or a release is offered.
        /// </summary>
        private bool openedAutomatically;
        /// <summary>
        /// True while the install task runs. It turns a plain close into a confirmation, changes
        /// the close button, and lets ShowProgress ignore progress updates still queued after the
        /// install ended.
        /// </summary>
        private bool updating;
        /// <summary>
        /// Set the first time Reveal runs; CloseWindow only calls Close on a window that was
        /// actually shown.
        /// </summary>
        private bool shown;
        /// <summary>
        /// Once set, tasks that finish later do not put up a Failed or "Try again" screen on a
        /// window that is going away.
        /// </summary>
        private bool closing;
        private Look look = Look.Idle;
        /// <summary>
        /// Fraction for the progress ring; -1 means none. RefreshRing treats negative values as 0
        /// in the Moving look.
        /// </summary>
        private double progress = -1d;
        private char? deviceProduct;
        /// <summary>
        /// Translucent overlay over the owner while the window is shown frameless; ShowDimOver
        /// creates it and OnClosed removes it.
        /// </summary>
        private Window? dimWindow;
        /// <summary>
        /// Kept so RefreshCloseButton can hide the close button when the action button already
        /// reads "Close".
        /// </summary>
        private string? actionLabel;
        private Brush? accentBrush;
        private Brush? successBrush;
        private Brush? failureBrush;
        /// <summary>
        /// Effects captured from the markup at construction, so high contrast can remove them and
        /// other themes can put them back.
        /// </summary>
        private Effect? cardShadow, diskShadow;
        private const ulong SimulatedAddress = 0xC0FFEE000001UL;
        /// <summary>The window's state changed: its status, details, button or look.</summary>
        public event Action<string, string>? StateChanged;
        /// <summary>True while one update is running in this process.</summary>
        private static int updateRunning;
        public static bool UpdateRunning => System.Threading.Volatile.Read(ref updateRunning) == 1;

        /// <summary>
        /// Private so windows are only created through Present, which keeps Current in step.
        /// </summary>
        private FirmwareUpdateWindow(bool automatic)
        {
            InitializeComponent();
            openedAutomatically = automatic;
            Title = "Firmware update";
            TitleText.Text = "Firmware update";
            // At least 340, otherwise 80 below the work area height: a 1040 work area gives 960, a
            // 300 one gives 340.
            MaxHeight = Math.Max(340d, SystemParameters.WorkArea.Height - 80d);
            // Both effects are read before ApplyThemeBrushes, which clears them under high
            // contrast.
            cardShadow = Card.Effect;
            diskShadow = DeviceDisk.Effect;
            ApplyThemeBrushes();
            // SetLook exempts Idle from its repeat check, so this applies the initial animations
            // and colors even though look already starts as Idle.
            SetLook(Look.Idle);
        }

        /// <summary>Opens the window and starts checking, unless it is already open.</summary>
        public static void Present(bool automatic = false)
        {
            Dispatcher? dispatcher = Application.Current?.Dispatcher;
            // Without an application dispatcher there is nothing to host the window, so the call
            // does nothing.
            if (dispatcher == null)
                return;
            // Callers may be on any thread; the call is re-posted to the UI thread and the rest
            // runs there.
            if (!dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => Present(automatic));
                return;
            }
            if (Current != null)
            {
                // A manual request turns a hidden automatic window into a visible, normal one; a
                // second automatic request leaves everything as it is.
                if (!automatic)
                {
                    Current.openedAutomatically = false;
                    Current.Reveal();
                }
                return; // Already open; do not open a second one or restart the check.
            }
            FirmwareUpdateWindow window = new(automatic);
            Current = window;
            // An automatic window runs its check hidden; ShowRelease or Confirm reveal it later if
            // there is something to show.
            if (!automatic)
                window.Reveal();
            window.Refresh();
        }

        /// <summary>Shows the window. Dims the owner when it is a visible app window; otherwise
        /// it opens normally.</summary>
        private void Reveal()
        {
            // The window style, owner and transparency are set only before the first Show, because
            // WPF rejects AllowsTransparency changes once a window has been shown; later calls
            // only restore and activate.
            if (shown == false)
            {
                shown = true;
                Window? owner = Application.Current?.MainWindow;
                // Dimming needs an owner the user can see: a visible, not minimized main window
                // that is not this window itself.
                if (owner is { IsVisible: true } && owner.WindowState != WindowState.Minimized && owner != this)
                {
                    // Frameless dialog over a dimmed owner.
                    Owner = owner;
                    WindowStyle = WindowStyle.None;
                    AllowsTransparency = true;
                    Background = Brushes.Transparent;
                    ShowInTaskbar = false;
                    WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    ShowDimOver(owner);
                }
                else
                {
                    WindowStyle = WindowStyle.SingleBorderWindow;
                    AllowsTransparency = false;
                    ShowInTaskbar = true;
                    WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                // Show makes the window appear without blocking, so the check task keeps updating
                // it.
                Show();
                // Re-read theme tokens after Show().
                ApplyThemeBrushes();
                ApplyLookColors();
                RefreshCloseButton();
                // Unsubscribed in OnClosed.
                ShellThemeHelper.ThemeChanged += OnShellThemeChanged;
            }
            // Runs on every call, so a manual Present brings back a minimized window.
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Activate();
        }

        // =================== Work ===================

        /// <summary>Starts a check of whatever Sysanix is connected (or a fake one when the
        /// simulator is on), or asks the owner to connect.</summary>
        private void Refresh()
        {
            // Cancels any earlier check so its results cannot overwrite the new one.
            cts?.Cancel();
            cts = new CancellationTokenSource();
            CancellationToken ct = cts.Token;
            ResetTexts();
            // Null without the logo fallback shows the default device picture until the real model
            // is known.
            SetDevicePicture(null);
            if (checker.UseSimulator)
            {
                DeviceLine.Text = "Simulated Sysanix (debug)";
                SetLook(Look.Busy);
                // Run swallows cancellation and turns other exceptions into the failure screen;
                // the returned task is deliberately not awaited.
                _ = Run(() => CheckSimulatedAsync(ct));
                return;
            }
            SetLook(Look.Busy);
            SetStatus("Connecting to the Sysanix…");
            _ = Run(async () =>
            {
                // A Sysanix with an interrupted update is repaired first, with just its address.
                FirmwareUpdateChecker.Interrupted? stranded = await checker.FindInterruptedUpdateAsync(TimeSpan.FromSeconds(2.5), ct);
                // After each await the token is checked, since a newer Refresh or a close may have
                // superseded this check.
                if (ct.IsCancellationRequested)
                    return;
                if (stranded != null)
                {
                    await RecoverAsync(stranded, ct);
                    return;
                }
                ulong address = FirmwareUpdateCoordinator.CurrentAddress();
                // 0 means no Sysanix address is known to the app.
                if (address == 0)
                {
                    SetLook(Look.Idle);
                    SetStatus("Connect to your Sysanix once, then come back here.");
                    // The only path forward is closing; connecting happens elsewhere in the app.
                    SetAction("Close", CloseWindow);
                    return;
                }
                await InspectAndCheckAsync(address, ct);
            });
        }

        /// <summary>Repairs a Sysanix found in update mode with an interrupted update. Everything
        /// needed is already known, so this gets an image from the update server and runs it.</summary>
        private async Task RecoverAsync(FirmwareUpdateChecker.Interrupted device, CancellationToken ct)
        {
            // Falls back to a generic label when the stranded device reports no name.
            DeviceLine.Text = device.Name ?? "Sysanix";
            SetDevicePicture(device.Product);
            SetStatus("Looking for updates…");
            OtaServer.Release? release = await checker.RecoveryReleaseAsync(device, ct);
            if (ct.IsCancellationRequested)
                return;
            if (release == null)
            {
                // A background check closes quietly; a visible window shows the failure with the
                // product and address so the user can retry.
                if (SilentClose($"could not find a release for the Sysanix in update mode"))
                    return;
                SetLook(Look.Failed);
                SetStatus("An update on this Sysanix was interrupted, but no update could be found for it. Check your internet connection and try again.");
                SetDetails("update mode, product " + (device.Product?.ToString() ?? "?") + ", address " + device.Mac);
                SetAction("Check again", Refresh);
                return;
            }
            // The known version and the stranded device's address go into the offer, so
            // ConfirmedUpdate flashes that exact address.
            ShowRelease(device.Mac, device.KnownVersion, release, device.Address);
            SetStatus(OtaText.Interrupted(release.Version));
        }

        private async Task InspectAndCheckAsync(ulong address, CancellationToken ct)
        {
            // The MAC text identifies the device to the update server and in the offer.
            string mac = OtaMac.FromAddress(address);
            // The running app already knows this Sysanix's firmware version: versions before 12
            // have no Bluetooth update layout.
            if (App.GetCurrentDeviceAddressAsULong() == address
                && App.ControlEngine?.FirmwareVersionThisConnection is int knownVersion)
            {
                // The version gate only applies when the app is connected to this address and
                // knows its version; otherwise the device is inspected below.
                if (knownVersion < ControlEngine.MinFirmwareForOadi)
                {
                    if (!SilentClose("this Sysanix has no Bluetooth update layout"))
                        ShowOwnerUpgrade(address, mac);
                    return;
                }
            }
            // A Sysanix whose running firmware matches the last known check needs no new inspection.
            OadInfo info;
            string? name;
            // Reusing the last known result avoids dropping the app's connection just to read what
            // is already known.
            FirmwareUpdateChecker.Known? known = checker.LastKnown();
            if (known != null && known.Address == address
                && App.GetCurrentDeviceAddressAsULong() == address
                && App.ControlEngine?.FirmwareVersionThisConnection is int inPlace
                && inPlace == known.Info.Version)
            {
                info = known.Info;
                name = known.Name;
            }
            else
            {
                // Otherwise release the app connection and inspect the Sysanix directly.
                try
                {
                    // The Sysanix takes one connection at a time, so the app lets go for the
                    // inspection, and each path out of this try gives the connection back.
                    await FirmwareUpdateCoordinator.ReleaseAppConnectionAsync();
                    // Inspects with the stored PIN, which may be null.
                    SysanixDfuUpdater.DeviceState device = await new SysanixDfuUpdater(checker.MakeTransport()).InspectAsync(address, PinCode(), ct);
                    // Thrown as a transport error so the generic failure path handles a device in
                    // update mode that has no stored record.
                    if (device.Info == null)
                        throw new OadException(OadErrorKind.Transport, "Sysanix is in update mode and this computer has no record of it");
                    info = device.Info;
                    name = device.Name;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation still gives the connection back, then leaves the screen as it
                    // is.
                    FirmwareUpdateCoordinator.RestoreAppConnection(address);
                    return;
                }
                catch (Exception e)
                {
                    FirmwareUpdateCoordinator.RestoreAppConnection(address);
                    // No screen when the check was superseded or the window is a quiet background
                    // check.
                    if (ct.IsCancellationRequested || SilentClose($"could not check: {Technical(e)}"))
                        return;
                    if (e is OadException oae && oae.Kind == OadErrorKind.UpdateModeNotSupported)
                    {
                        // A Sysanix whose connection works but that refused the update layout is a
                        // Sysanix that cannot be updated over Bluetooth: the same upgrade case.
                        ShowOwnerUpgrade(address, mac);
                        return;
                    }
                    SetLook(Look.Failed);
                    // Prefers the exception's own user message and falls back to a Bluetooth hint.
                    SetStatus((e as OadException)?.UserMessage ?? "Bluetooth problem. Check that Bluetooth is on and the Sysanix is close.");
                    SetDetails(Technical(e));
                    SetAction("Check again", Refresh);
                    return;
                }
                // Success also gives the connection back before the slower server check, so the
                // app is reconnected while it runs.
                FirmwareUpdateCoordinator.RestoreAppConnection(address);
            }
            SetDevicePicture(info.Product);
            // A device without the update layout takes the upgrade path, or a quiet close for
            // background checks.
            if (!info.SupportsDfu)
            {
                if (SilentClose("this Sysanix has no Bluetooth update layout"))
                    return;
                ShowOwnerUpgrade(address, mac, info.Product, name);
                return;
            }
            // Shows the name, or a generic label when empty, along with the version that
            // CheckAsync compares.
            DeviceLine.Text = OtaText.DeviceVersion(string.IsNullOrEmpty(name) ? "Sysanix" : name, info.Version);
            await CheckAsync(mac, info, address, ct);
        }

        /// <summary>A Sysanix that does not take firmware updates over Bluetooth. Verified owners
        /// can swap it for a newer model at a discount.</summary>
        private void ShowOwnerUpgrade(ulong address, string mac, char? reportedProduct = null, string? name = null)
        {
            // Clears the previous screen, including any pending offer.
            ResetTexts();
            // The model follows from the bound profile's service UUID.
            DeviceSettingsStructure? bound = App.GetCurrentDeviceAddressAsULong() == address ? App.ControlEngine?.BoundDeviceProfile : null;
            // Takes the first dash group in lowercase; a UUID starting "0000FFD1-" becomes
            // "0000ffd1", and the next step trims it to "ffd1".
            string? service = bound?.StringServiceUUID?.Split('-')[0].ToLowerInvariant();
            if (service?.StartsWith("0000", StringComparison.Ordinal) == true && service.Length == 8)
                service = service[4..];
            // A reported A, C or P wins. Otherwise the short UUID picks the model, and one value
            // is shared by two models, which are told apart by whether the device name contains
            // the C model's name.
            char? originalModel = reportedProduct is 'A' or 'C' or 'P' ? reportedProduct : service switch
            {
                "ffd1" => (name ?? bound?.DeviceName)?.Contains("Sysanix C", StringComparison.OrdinalIgnoreCase) == true ? 'C' : 'A',
                "ffe0" or "ffd0" or "ffd5" or "ffd8" or "ffef" => 'A',
                "ffd2" or "ffd4" or "ffd7" or "ffee" => 'C',
                "ffd3" or "ffd6" or "ffaa" => 'P',
                _ => null,
            };
            // With the logo fallback an unknown model shows the logo instead of the default device
            // picture.
            SetDevicePicture(originalModel, fallbackToLogo: true);
            DeviceLine.Text = mac;
            SetLook(Look.Idle);
            SetStatus("Upgrade to a newer Sysanix with Bluetooth firmware updates.");
            SetHint("Verified Sysanix owners get 20% off the list price with a one-time upgrade coupon.");
            // Each known model maps to one recommended replacement; an unknown model shows no
            // notes.
            string? replacementModel = originalModel switch
            {
                'A' => "Sysanix A Gold Edition",
                'C' => "Sysanix C Basic",
                'P' => "Sysanix for Laptops",
                _ => null,
            };
            if (replacementModel != null)
            {
                NotesText.Text = $"Recommended replacement: {replacementModel}";
                NotesBox.Visibility = Visibility.Visible;
            }
            string offerUrl = "https://shop.example/?owner_upgrade=1";
            // Adds the model letter in lowercase as a query parameter, so 'C' adds "model=c"; an
            // unknown model gets the bare offer link.
            if (originalModel != null)
                offerUrl += $"&model={char.ToLowerInvariant(originalModel.Value)}";
            SetAction("View owner upgrade offer", () =>
            {
                try
                {
                    // UseShellExecute hands the link to the system's default handler. If none can
                    // start, the Win32Exception shows a hint instead of failing.
                    Process.Start(new ProcessStartInfo(offerUrl) { UseShellExecute = true });
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    SetHint("Open shop.example in a web browser to find the owner upgrade offer.");
                }
            });
        }

        private async Task CheckAsync(string mac, OadInfo info, ulong address, CancellationToken ct)
        {
            SetStatus("Looking for updates…");
            OtaServer.Release? release;
            try
            {
                // Runs with notification off, because this window is the notification.
                release = await checker.CheckAsync(mac, info, notify: false, ct: ct);
            }
            catch (OperationCanceledException)
            {
                // A cancelled check leaves the screen to whatever superseded it.
                return;
            }
            catch (Exception e)
            {
                if (SilentClose($"could not check: {Technical(e)}"))
                    return;
                SetLook(Look.Failed);
                SetStatus("Could not reach the update server. Check your internet connection.");
                SetDetails(Technical(e));
                SetAction("Check again", Refresh);
                return;
            }
            if (ct.IsCancellationRequested)
                return;
            // A null release means nothing newer; ShowRelease turns that into the up-to-date
            // screen or a quiet close.
            ShowRelease(mac, info.Version, release, address);
        }

        private async Task CheckSimulatedAsync(CancellationToken ct)
        {
            // Same flow as a real Sysanix: one in update mode gets the recovery release as its offer.
            SetStatus("Looking for updates…");
            try
            {
                // The simulator gets no PIN.
                SysanixDfuUpdater.DeviceState device = await new SysanixDfuUpdater(checker.MakeTransport()).InspectAsync(SimulatedAddress, null, ct);
                // In update mode the unit has no Info, so this is the same recovery case as a real
                // stranded Sysanix.
                if (device.InUpdateMode || device.Info == null)
                    SetStatus("Your Sysanix is waiting for an update.");
                OtaServer.Release? release;
                if (device.Info != null)
                {
                    DeviceLine.Text = OtaText.DeviceVersion(device.Name ?? "Simulated Sysanix", device.Info.Version);
                    // The MAC text passed to the server is paired with SimulatedAddress.
                    release = await checker.CheckAsync("C0:FF:EE:00:00:01", device.Info, notify: false, ct: ct);
                }
                else
                {
                    // Builds the same kind of interrupted-device record the real recovery path
                    // receives, so the simulator exercises that path.
                    release = await checker.RecoveryReleaseAsync(new FirmwareUpdateChecker.Interrupted(SimulatedAddress, 'P', "C0:FF:EE:00:00:01", 0, null), ct);
                }
                if (ct.IsCancellationRequested)
                    return;
                // In update mode there is no Info, so the default picture stays.
                SetDevicePicture(device.Info?.Product);
                // With no Info the current version is reported as 0.
                ShowRelease("C0:FF:EE:00:00:01", device.Info?.Version ?? 0, release, SimulatedAddress);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                if (SilentClose($"could not check: {Technical(e)}"))
                    return;
                SetLook(Look.Failed);
                SetStatus((e as OadException)?.UserMessage ?? "Could not reach the update server. Check your internet connection.");
                SetDetails(Technical(e));
                SetAction("Check again", Refresh);
            }
        }

        private void ShowRelease(string mac, int current, OtaServer.Release? release, ulong address)
        {
            ResetTexts();
            // A background check with nothing newer logs and closes; a visible window shows Done
            // with the current version.
            if (release == null)
            {
                if (openedAutomatically)
                {
                    FirmwareUpdateChecker.Log($"update window: nothing to install (version {current}), closing");
                    CloseWindow();
                    return;
                }
                SetLook(Look.Done);
                SetStatus(OtaText.UpToDate(current));
                SetAction("Close", CloseWindow);
                return;
            }
            if (release.Product == deviceProduct)
                SetDevicePicture(release.Product);
            SetLook(Look.Idle);
            SetStatus(OtaText.Available(release.Version, current));
            // Finding a release reveals a hidden window and ends quiet closing, so later failures
            // get a real screen.
            if (openedAutomatically)
            {
                openedAutomatically = false; // From here it is an offer, not a background helper.
                Reveal();
            }
            // Notes are trimmed and shown only when they contain text.
            if (!string.IsNullOrWhiteSpace(release.Notes))
            {
                NotesText.Text = release.Notes.Trim();
                NotesBox.Visibility = Visibility.Visible;
            }
            // Set after ResetTexts, which clears pending.
            pending = new Pending(mac, current, release, address);
            // "Update now" only opens the in-window confirmation; the confirm button runs
            // ConfirmedUpdate.
            SetAction("Update now", () => Confirm("Update your Sysanix?", "Keep this computer close to the Sysanix. It takes about 3 minutes, and your laptop keeps charging during the update.", "Cancel", "Update now", ConfirmedUpdate));
        }

        /// <summary>User confirmed: switch the Sysanix to update mode and install.</summary>
        public void ConfirmedUpdate()
        {
            // A null snapshot means the offer screen was replaced before the user confirmed.
            Pending? p = pending;
            if (p == null)
                return;
            // No install starts while the app is shutting down or installing an app update.
            if (MainWindow.IsShuttingDown || Services.Updates.UpdateManager.Instance.IsInstalling)
            {
                FirmwareUpdateChecker.Log("update: the app is quitting or installing an app update, not starting");
                return;
            }
            // Exchange returns the previous value: 1 means another run holds the slot, which stays
            // 1; 0 means this run now owns it.
            if (Interlocked.Exchange(ref updateRunning, 1) == 1)
            {
                // Two Sysanixs at once would fight over one Bluetooth radio and one address.
                FirmwareUpdateChecker.Log("update: another update is already running, not starting a second one");
                ResetTexts();
                SetLook(Look.Busy);
                SetStatus("An update is already running. Please wait for it to finish.");
                SetAction("Close", CloseWindow);
                return;
            }
            // Cancels any check still running, and gives the install a fresh token the close
            // confirmation can cancel.
            cts?.Cancel();
            cts = new CancellationTokenSource();
            CancellationToken ct = cts.Token;
            _ = Run(async () =>
            {
                ResetTexts();
                SetLook(Look.Busy);
                // Set before RefreshCloseButton so the button reads "Stop update" from the start.
                updating = true;
                RefreshCloseButton();
                SetHint("Keep this computer close to the Sysanix.");
                // Stores 0, so the ring starts empty when the Moving look first appears; Busy
                // draws a fixed arc.
                SetProgress(0d);
                bool ok = false;
                string? errorText = null;
                // Tracks whether the app connection was given up, so it is only restored if it
                // was.
                bool released = false;
                try
                {
                    SetStatus("Downloading the update…");
                    // Downloads before touching the connection, so a failed download leaves the
                    // app connected.
                    OadImage image = await checker.Server().DownloadAsync(p.Release, ct);
                    ulong live = App.GetCurrentDeviceAddressAsULong();
                    // The image was checked against the address in Pending. If the app now holds a
                    // different Sysanix, flashing p.Address would install firmware picked for
                    // another unit's version. The simulator has no live address, so it is exempt.
                    if (!checker.UseSimulator && App.BluetoothEngine?.IsConnected == true && live != p.Address)
                        throw new OadException(OadErrorKind.Transport, "The connected Sysanix changed. Check its firmware again.");
                    // Take the app connection out of the way for the duration of the update.
                    await FirmwareUpdateCoordinator.ReleaseAppConnectionAsync();
                    released = true;
                    SysanixDfuUpdater updater = new(checker.MakeTransport(), log: m => FirmwareUpdateChecker.Log($"update: {m}"));
                    SysanixDfuUpdater.Stage? loggedStage = null;
                    int loggedTenth = -1;
                    // The update runs on the thread pool, so its progress callback may arrive off
                    // the UI thread; window changes go through the Dispatcher.
                    var result = await Task.Run(() => updater.UpdateAsync(p.Address, image, PinCode(),
                        pr =>
                        {
                            // Transfer progress in tenths, with -1 for other stages: a fraction of
                            // 0.37 gives 3 and logs "30%".
                            int tenth = pr.Stage == SysanixDfuUpdater.Stage.Transferring ? (int)(pr.Fraction * 10) : -1;
                            // Logs only when the stage or tenth changes, so a transfer writes at
                            // most one line per 10% step.
                            if (pr.Stage != loggedStage || tenth != loggedTenth)
                            {
                                loggedStage = pr.Stage;
                                loggedTenth = tenth;
                                FirmwareUpdateChecker.Log($"update: {pr.Stage}{(tenth >= 0 ? $" {tenth * 10}%" : "")} (attempt {pr.Attempt})");
                            }
                            Dispatcher.BeginInvoke(() => ShowProgress(pr));
                        }, ct), ct);
                    ok = true;
                    // Called only after a successful install, for the MAC the offer was made for.
                    checker.Forget(p.Mac);
                    ResetTexts();
                    SetLook(Look.Done);
                    SetStatus(OtaText.Done(result.Version));
                    SetAction("Close", CloseWindow);
                }
                catch (OperationCanceledException)
                {
                    // A stopped update returns to the offer; "Try again" runs a fresh check rather
                    // than reusing the old offer.
                    errorText = "stopped by the user";
                    if (!closing)
                    {
                        ResetTexts();
                        SetLook(Look.Idle);
                        SetStatus(OtaText.Available(p.Release.Version, p.Current));
                        SetAction("Try again", Refresh);
                    }
                }
                catch (OadException oe)
                {
                    errorText = oe.Message;
                    // The user message goes on screen and the raw message goes to details and the
                    // report.
                    Failed(oe.UserMessage, oe.Message);
                }
                catch (Exception e)
                {
                    errorText = e.Message;
                    Failed("Could not reach the update server. Check your internet connection.", e.Message);
                }
                // Always release the slot so the next attempt can start.
                Interlocked.Exchange(ref updateRunning, 0);
                updating = false;
                // Posted to the dispatcher, so the button update runs on the UI thread.
                Dispatcher.BeginInvoke(RefreshCloseButton);
                FirmwareUpdateChecker.Log($"update: finished, {(ok ? "ok" : "failed: " + errorText)}");
                if (released)
                    FirmwareUpdateCoordinator.RestoreAppConnection(p.Address);
                // Passes the outcome and error text for success, failure and cancellation alike.
                await checker.ReportAsync(p.Mac, p.Release.Product, p.Current, p.Release, ok, errorText);
            });
        }

        /// <summary>
        /// Maps each stage to status text. Transfer shows a percentage, so a fraction of 0.456
        /// reads 46, and switches to the Moving look with a live ring. Other stages use Busy, with
        /// the ring value at 1 for Restarting and any stage declared after it.
        /// </summary>
        private void ShowProgress(SysanixDfuUpdater.Progress p)
        {
            // Updates queued by BeginInvoke can arrive after the install finished, and they must
            // not overwrite the result screen.
            if (!updating)
                return;
            switch (p.Stage)
            {
                case SysanixDfuUpdater.Stage.Connecting: SetStatus("Connecting to the Sysanix…"); break;
                case SysanixDfuUpdater.Stage.Checking: SetStatus("Checking the Sysanix…"); break;
                case SysanixDfuUpdater.Stage.EnteringUpdateMode: SetStatus("Getting the Sysanix ready…"); break;
                case SysanixDfuUpdater.Stage.Transferring: SetStatus(OtaText.StageTransferring((int)Math.Round(p.Fraction * 100))); break;
                case SysanixDfuUpdater.Stage.Restarting: SetStatus("Restarting the Sysanix…"); break;
                default: SetStatus("Checking the new version…"); break;
            }
            if (p.Stage == SysanixDfuUpdater.Stage.Transferring)
            {
                SetLook(Look.Moving);
                SetProgress(p.Fraction);
            }
            else
            {
                SetLook(Look.Busy);
                SetProgress(p.Stage >= SysanixDfuUpdater.Stage.Restarting ? 1 : 0);
            }
        }

        private void Failed(string message, string? detail)
        {
            // No failure screen while closing, and background checks close quietly instead.
            if (closing || SilentClose($"failed: {detail ?? message}"))
                return;
            ResetTexts();
            SetLook(Look.Failed);
            SetStatus(message);
            SetHint("You can try again. Until an update finishes, the Sysanix waits for it and keeps the power on.");
            SetDetails(detail);
            SetAction("Try again", Refresh);
        }

        /// <summary>
        /// Only the message is shown and logged, not the stack trace.
        /// </summary>
        private static string Technical(Exception e) => e.Message;

        private string? PinCode()
        {
            try
            {
                // Any exception while reading settings is treated as no PIN.
                return VariablesSingleton.Instance.settings?.PINCode;
            }
            catch
            {
                return null;
            }
        }

        // =================== Window plumbing ===================

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // Mid-update, the close is cancelled and a confirmation is shown. "Stop update" sets
            // closing, cancels the install and closes again, and this time the close passes
            // through.
            if (updating && !closing)
            {
                e.Cancel = true;
                Confirm("Update in progress", "Closing now stops the update. The Sysanix waits, and you can try again later.", "Keep going", "Stop update", () =>
                {
                    closing = true;
                    cts?.Cancel();
                    Close();
                });
                return;
            }
            closing = true;
            // During an update being stopped, the confirm handler has already cancelled the token.
            if (!updating)
                cts?.Cancel();
            if (Current == this)
                Current = null;
        }

        /// <summary>Gives up and gets out of the way.</summary>
        private void CloseWindow()
        {
            // Always set: the window may not have opened yet, so its own Closing event would not
            // get here, and without this the check task could open a Failed wall behind it later.
            closing = true;
            cts?.Cancel();
            if (Current == this)
                Current = null;
            if (shown)
                Close();
        }

        /// <summary>
        /// Goes through Window_Closing, so mid-update the user still gets the confirmation.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                // Esc dismisses an open confirmation first, and only otherwise closes the window.
                if (ConfirmBox.Visibility == Visibility.Visible)
                {
                    ConfirmNo_Click(this, new RoutedEventArgs()); // Esc backs out of a confirm.
                }
                else
                {
                    Close();
                }
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Removing the handler stops the theme event from holding on to a closed window.
            ShellThemeHelper.ThemeChanged -= OnShellThemeChanged;
            CloseDim();
            base.OnClosed(e);
        }

        // =================== Modal dimming ===================

        private void ShowDimOver(Window owner)
        {
            // Frameless dimmer over the owner.
            dimWindow = new Window
            {
                Owner = owner,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = new SolidColorBrush(Color.FromArgb(0x73, 0, 0, 0)),
                ShowInTaskbar = false,
                ShowActivated = false,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.Manual,
            };
            PlaceDim(owner);
            // Keeps the overlay over the owner when it moves or resizes; CloseDim removes both
            // handlers.
            owner.LocationChanged += OwnerBoundsChanged;
            owner.SizeChanged += OwnerSizeChanged;
            dimWindow.Show();
        }

        private void PlaceDim(Window owner)
        {
            if (dimWindow == null)
                return;
            dimWindow.Left = owner.Left;
            dimWindow.Top = owner.Top;
            // Actual sizes are used because Width and Height may be unset on an auto-sized owner.
            dimWindow.Width = owner.ActualWidth;
            dimWindow.Height = owner.ActualHeight;
        }

        private void OwnerBoundsChanged(object? sender, EventArgs e)
        {
            if (sender is Window w)
                PlaceDim(w);
        }

        /// <summary>
        /// SizeChanged has its own delegate type, so this wrapper forwards to the shared handler.
        /// </summary>
        private void OwnerSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            OwnerBoundsChanged(sender, e);
        }

        private void CloseDim()
        {
            if (dimWindow == null)
                return;
            // The handlers are removed through the overlay's owner, which is the same window they
            // were added to.
            Window? owner = dimWindow.Owner;
            if (owner != null)
            {
                owner.LocationChanged -= OwnerBoundsChanged;
                owner.SizeChanged -= OwnerSizeChanged;
            }
            dimWindow.Close();
            dimWindow = null;
        }

        /// <summary>Silently close if this was an automatic background check. Returns true if so.</summary>
        private bool SilentClose(string why)
        {
            if (!openedAutomatically)
                return false;
            FirmwareUpdateChecker.Log($"update window: background check {why}; not showing it");
            CloseWindow();
            return true;
        }

        /// <summary>
        /// Each background task runs through here. Cancellation ends quietly; any other exception
        /// is logged in full and shown with Failed, which itself closes quietly for background
        /// checks.
        /// </summary>
        private async Task Run(Func<Task> f)
        {
            try
            {
                await f();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                FirmwareUpdateChecker.Log($"update window: {e}");
                Failed("Bluetooth problem. Check that Bluetooth is on and the Sysanix is close.", e.Message);
            }
        }

        /// <summary>
        /// Each new screen starts here: notes, hint, details, confirmation, ring value, action and
        /// pending offer are all cleared.
        /// </summary>
        private void ResetTexts()
        {
            NotesBox.Visibility = Visibility.Collapsed;
            HintText.Visibility = Visibility.Collapsed;
            DetailsText.Visibility = Visibility.Collapsed;
            ConfirmBox.Visibility = Visibility.Collapsed;
            SetProgress(-1);
            SetAction(null, null);
            pending = null;
        }

        /// <summary>
        /// 'C' and 'P' have their own pictures. Null shows the logo only when asked, and every
        /// other value shows the default device picture.
        /// </summary>
        private void SetDevicePicture(char? product, bool fallbackToLogo = false)
        {
            deviceProduct = product;
            string file = product switch
            {
                'C' => "sysanix_c_device",
                'P' => "sysanix_pd_device",
                null when fallbackToLogo => "logo_sysanix",
                _ => "sysanix_a_device",
            };
            // A pack URI loads the picture from resources compiled into the application assembly.
            DeviceImage.Source = new BitmapImage(new Uri($"pack://application:,,,/ZenbeTro;component/Images/{file}.png", UriKind.Absolute));
        }

        // =================== Updates to one place ===================

        private void SetStatus(string s)
        {
            // Repeated text raises no event, so listeners see only real changes.
            if (StatusText.Text == s)
                return;
            StatusText.Text = s;
            StateChanged?.Invoke("status", s);
        }

        private void SetHint(string s)
        {
            HintText.Text = s;
            HintText.Visibility = Visibility.Visible;
        }

        private void SetDetails(string? s)
        {
            // Empty details keep the details line hidden and raise no event.
            if (string.IsNullOrEmpty(s))
                return;
            DetailsText.Text = s;
            DetailsText.Visibility = Visibility.Visible;
            StateChanged?.Invoke("details", s);
        }

        private void SetAction(string? label, Action? run)
        {
            action = run;
            actionLabel = label;
            RefreshCloseButton();
            // A null label hides the action button; RefreshCloseButton has already seen the
            // cleared label.
            if (label == null)
            {
                ActionButton.Visibility = Visibility.Collapsed;
                return;
            }
            ActionButton.Content = label;
            ActionButton.Visibility = Visibility.Visible;
            StateChanged?.Invoke("button", label);
        }

        private void RefreshCloseButton()
        {
            // The close button shows during an update or next to an action other than "Close", so
            // a screen whose action is "Close" shows one close control, not two.
            bool visible = updating || (actionLabel != null && actionLabel != "Close");
            // Closing mid-update stops the update: say so on the button.
            CloseButton.Content = updating ? "Stop update" : "Close";
            // Uses the failure color while closing would stop an update, and the theme's secondary
            // text color otherwise.
            CloseButton.Foreground = updating ? failureBrush : TryFindResource("ShellBrushTextSecondary") as Brush;
            CloseButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e) => action?.Invoke();

        // =================== Confirmation inside the window ===================

        private void Confirm(string title, string text, string no, string yes, Action onYes)
        {
            ConfirmTitle.Text = title;
            ConfirmText.Text = text;
            ConfirmNo.Content = no;
            ConfirmYes.Content = yes;
            confirmYes = onYes;
            ConfirmBox.Visibility = Visibility.Visible;
            // The action button is hidden while the confirmation is open; ConfirmNo_Click brings
            // it back.
            ActionButton.Visibility = Visibility.Collapsed;
            // A confirmation on a hidden window would never be seen, so the window is revealed
            // first.
            if (!shown)
                Reveal();
        }

        private void ConfirmYes_Click(object sender, RoutedEventArgs e)
        {
            ConfirmBox.Visibility = Visibility.Collapsed;
            // Cleared before invoking, so a second click runs nothing.
            Action? a = confirmYes;
            confirmYes = null;
            a?.Invoke();
        }

        private void ConfirmNo_Click(object sender, RoutedEventArgs e)
        {
            ConfirmBox.Visibility = Visibility.Collapsed;
            confirmYes = null;
            // Restores the action button only when the screen has an action.
            if (action != null)
                ActionButton.Visibility = Visibility.Visible;
        }

        // =================== Animation ===================

        private static bool ReduceMotion => !SystemParameters.ClientAreaAnimation;

        private void SetProgress(double fraction)
        {
            progress = fraction;
            RefreshRing();
        }

        private void RefreshRing()
        {
            // The ring shows only while busy, moving or done. Busy draws a fixed 28% arc that
            // spins, Moving draws the progress, Done draws a full circle.
            bool visible = look is Look.Busy or Look.Moving or Look.Done;
            RingHost.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (!visible)
            {
                StopRingSpin();
                RingArc.Data = null;
                return;
            }
            if (look == Look.Busy)
            {
                UpdateRingArc(0.28);
                if (ReduceMotion)
                    StopRingSpin();
                else
                    StartRingSpin();
                return;
            }
            StopRingSpin();
            UpdateRingArc(look == Look.Done ? 1d : Math.Max(0d, progress));
        }

        private void UpdateRingArc(double fraction)
        {
            // The ring is centred at (110,110) with radius 107 and starts at the top, (110,3).
            // Fractions near 0 draw nothing, and near 1 a full ellipse is used because an arc that
            // ends where it starts draws nothing.
            double f = Math.Clamp(fraction, 0d, 1d);
            if (f <= 0.001)
            {
                RingArc.Data = null;
                return;
            }
            if (f >= 0.999)
            {
                RingArc.Data = new EllipseGeometry(new Point(110, 110), 107, 107);
                return;
            }
            // The end point is the centre plus 107 times (sin, -cos), traced clockwise: 0.25 gives
            // π/2 and ends at (217,110) on the right. Past 0.5 the large-arc flag is set.
            double angle = f * 2 * Math.PI;
            PathFigure figure = new() { StartPoint = new Point(110, 3), IsClosed = false };
            figure.Segments.Add(new ArcSegment(new Point(110 + 107 * Math.Sin(angle), 110 - 107 * Math.Cos(angle)), new Size(107, 107), 0, f > 0.5, SweepDirection.Clockwise, true));
            RingArc.Data = new PathGeometry { Figures = { figure } };
        }

        private void StartRingSpin()
        {
            // One full turn every 1.4 seconds, repeated until StopRingSpin.
            RingRotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.4)) { RepeatBehavior = RepeatBehavior.Forever });
        }

        private void StopRingSpin()
        {
            // Passing null removes the animation, and resetting the angle stops the arc resting at
            // a tilt.
            RingRotate.BeginAnimation(RotateTransform.AngleProperty, null);
            RingRotate.Angle = 0;
        }

        private void SetLook(Look l)
        {
            // A repeated look is ignored, except Idle, which always reapplies. This lets the
            // constructor start the idle animations.
            if (look == l && l != Look.Idle)
                return;
            look = l;
            StateChanged?.Invoke("look", l.ToString());
            // Every running animation is stopped and the mark and orbit hidden first, so each look
            // starts from the same base.
            GlowScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            GlowScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            Glow.BeginAnimation(UIElement.OpacityProperty, null);
            OrbitRotate.BeginAnimation(RotateTransform.AngleProperty, null);
            MarkScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            MarkScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            Mark.Visibility = Visibility.Collapsed;
            OrbitHost.Visibility = Visibility.Collapsed;
            DeviceImage.Opacity = 1;
            ApplyLookColors();
            switch (l)
            {
                case Look.Idle:
                case Look.Busy:
                case Look.Moving:
                    // With reduced motion, looks without their own static setup keep a steady full
                    // glow.
                    if (ReduceMotion)
                    {
                        Glow.Opacity = 1; // The settled state without the loops.
                        break;
                    }
                    // The glow breathes between 0.92 and 1.06 scale and 0.55 and 1 opacity over
                    // two seconds each way.
                    DoubleAnimation scale = new(0.92, 1.06, TimeSpan.FromSeconds(2)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() };
                    GlowScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
                    GlowScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
                    Glow.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.55, 1, TimeSpan.FromSeconds(2)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });
                    if (l == Look.Busy)
                    {
                        OrbitHost.Visibility = Visibility.Visible;
                        OrbitRotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(2.4)) { RepeatBehavior = RepeatBehavior.Forever });
                    }
                    break;
                case Look.Done:
                    Glow.Opacity = 1;
                    MarkText.Text = "✓";
                    Mark.Visibility = Visibility.Visible;
                    if (ReduceMotion)
                    {
                        MarkScale.ScaleX = 1;
                        MarkScale.ScaleY = 1;
                    }
                    else
                    {
                        // The check mark pops from nothing to full size in half a second, slightly
                        // overshooting.
                        DoubleAnimation pop = new(0, 1, TimeSpan.FromMilliseconds(500)) { EasingFunction = new BackEase { Amplitude = 0.5, EasingMode = EasingMode.EaseOut } };
                        MarkScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
                        MarkScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
                    }
                    break;
                case Look.Failed:
                    Glow.Opacity = 1;
                    break;
            }
            RefreshRing();
        }

        // =================== Shell theme ===================

        private void OnShellThemeChanged(object? sender, EventArgs e)
        {
            // Brushes first, since ApplyLookColors and RefreshCloseButton read the cached fields.
            ApplyThemeBrushes();
            ApplyLookColors();
            RefreshCloseButton();
        }

        /// <summary>Palette per theme: Dark uses fixed colors with a #599EFF accent; Light uses the
        /// shell accent with fixed green and red; High Contrast uses the shell's own brushes with
        /// no glow and no shadows.</summary>
        private void ApplyThemeBrushes()
        {
            switch (ShellThemeHelper.CurrentTheme)
            {
                case ShellThemeHelper.ShellTheme.Light:
                    Resources["OtaAccentBrush"] = TryFindResource("ShellBrushAccent");
                    Resources["OtaSuccessBrush"] = Solid("#FF248A3D");
                    Resources["OtaFailureBrush"] = Solid("#FFD70015");
                    Resources["OtaDiskBrush"] = Solid("#FFFFFFFF");
                    Resources["OtaTrackBrush"] = Solid("#403C3C43");
                    break;
                case ShellThemeHelper.ShellTheme.HighContrast:
                    Resources["OtaAccentBrush"] = TryFindResource("ShellBrushAccent");
                    Resources["OtaSuccessBrush"] = TryFindResource("ShellBrushTextPrimary");
                    Resources["OtaFailureBrush"] = TryFindResource("ShellBrushTextPrimary");
                    Resources["OtaDiskBrush"] = TryFindResource("ShellBrushBackground");
                    Resources["OtaTrackBrush"] = TryFindResource("ShellBrushDivider");
                    break;
                default: // Dark
                    Resources["OtaAccentBrush"] = Solid("#FF599EFF");
                    Resources["OtaSuccessBrush"] = Solid("#FF4DC28A");
                    Resources["OtaFailureBrush"] = Solid("#FFC72929");
                    Resources["OtaDiskBrush"] = Solid("#FFF5F5F5");
                    Resources["OtaTrackBrush"] = Solid("#40FFFFFF");
                    break;
            }
            // The accent falls back to the shell accent and then to DodgerBlue, so the animation
            // colors always have a brush.
            accentBrush = Resources["OtaAccentBrush"] as Brush ?? TryFindResource("ShellBrushAccent") as Brush ?? Brushes.DodgerBlue;
            successBrush = Resources["OtaSuccessBrush"] as Brush;
            failureBrush = Resources["OtaFailureBrush"] as Brush;
            // High contrast removes the glow and both shadows, and the other themes put them back.
            bool contrast = ShellThemeHelper.CurrentTheme == ShellThemeHelper.ShellTheme.HighContrast;
            Glow.Visibility = contrast ? Visibility.Collapsed : Visibility.Visible;
            Card.Effect = contrast ? null : cardShadow;
            DeviceDisk.Effect = contrast ? null : diskShadow;
        }

        /// <summary>The animated accent glow, the orbit dot, the ring and the status mark follow
        /// the animation accent (failed keeps red in every theme — state, not decoration).</summary>
        private void ApplyLookColors()
        {
            // Glow colors need a plain Color, so the brushes are reduced through ColorOf; the
            // failed look uses the failure color.
            Color accent = look == Look.Failed ? ColorOf(failureBrush) : ColorOf(accentBrush);
            // The glow runs from the color at about 30% opacity to fully transparent at its edge.
            GlowColor.Color = Color.FromArgb(0x4D, accent.R, accent.G, accent.B);
            GlowEdge.Color = Color.FromArgb(0x00, accent.R, accent.G, accent.B);
            RingArc.Stroke = look == Look.Done ? successBrush : accentBrush;
            OrbitDot.Fill = accentBrush;
            Mark.Background = look == Look.Failed ? failureBrush : successBrush;
        }

        /// <summary>
        /// Any brush that is not a solid color falls back to DodgerBlue.
        /// </summary>
        private static Color ColorOf(Brush? b) => b is SolidColorBrush s ? s.Color : Colors.DodgerBlue;

        private static SolidColorBrush Solid(string argb)
        {
            SolidColorBrush brush = new((Color)ColorConverter.ConvertFromString(argb));
            // Freezing makes the brush immutable and lets it be shared safely.
            brush.Freeze();
            return brush;
        }

        // =================== End-to-end proof ===================

        /// <summary>`--ota-selftest [check|update]`: opens this window after 15 seconds, logs its
        /// state changes and, with "update", confirms the offered update.</summary>
        public static void RunSelfTestIfRequested(string[] args)
        {
            // The flag matches in any letter case. A following "update" confirms the offer; any
            // other word or none only checks.
            int pos = Array.FindIndex(args ?? Array.Empty<string>(), a => string.Equals(a, "--ota-selftest", StringComparison.OrdinalIgnoreCase));
            if (pos < 0)
                return;
            bool doUpdate = pos + 1 < args!.Length && string.Equals(args[pos + 1], "update", StringComparison.OrdinalIgnoreCase);
            SelfTestLog("requested (" + (doUpdate ? "update" : "check") + "); starting in 15 s");
            _ = Task.Run(async () =>
            {
                // Waits 15 seconds before opening, then opens on the UI thread as a manual,
                // visible window.
                await Task.Delay(15_000);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Present(false);
                    FirmwareUpdateWindow? w = Current;
                    if (w == null)
                    {
                        SelfTestLog("the window did not open");
                        return;
                    }
                    bool started = false;
                    w.StateChanged += (kind, value) =>
                    {
                        SelfTestLog(kind + ": " + value);
                        // Confirms once, the first time the button reads "Update now", and only in
                        // update mode.
                        if (doUpdate && !started && kind == "button" && value == "Update now")
                        {
                            started = true;
                            SelfTestLog("confirming the update");
                            // Posted to the dispatcher, so the install starts after SetAction has
                            // finished raising its event.
                            w.Dispatcher.BeginInvoke(w.ConfirmedUpdate);
                        }
                    };
                    w.Closed += (_, _) => SelfTestLog("window closed");
                });
            });
        }

        internal static void SelfTestLog(string s) => FirmwareUpdateChecker.Log("OTA SELFTEST " + s);

        /// <summary>
        /// Idle is the resting glow, Busy adds the orbit and a spinning ring, Moving shows transfer
        /// progress, Done shows the check mark and full ring, and Failed is a static glow in the
        /// failure color.
        /// </summary>
        private enum Look
        {
            Idle,
            Busy,
            Moving,
            Done,
            Failed,
        }

        /// <summary>
        /// The offer: the MAC for the server and the report, the version installed now, the
        /// release, and the address to flash.
        /// </summary>
        private sealed record Pending(string Mac, int Current, OtaServer.Release Release, ulong Address);
    }
}
