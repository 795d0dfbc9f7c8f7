/*
 * Builds the tray icon's context menu from live battery, connection, charge-limit, update and
 * window state, recreating every item when the menu opens. Attach installs the menu and hooks
 * Opened to Rebuild, which clears the items and refills four sections in a fixed order, then Quit.
 * Charge-limit and resume items keep the capture taken at build time and check it again on click
 * before acting. Every clickable item wraps its action so that an exception is logged and not
 * propagated.
 */
using ZenbeTro.Common;
using ZenbeTro.Engines.Battery;
using ZenbeTro.Pages;
using ZenbeTro.Services.Fleet;
using ZenbeTro.Services.Firmware;
using ZenbeTro.Services.Updates;
using H.NotifyIcon;
using System.Windows.Controls;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace ZenbeTro.Helpers
{
    /// <summary>
    /// State-aware tray menu: battery status, charge limit controls, and update/window
    /// actions. Rebuilt on open so every row reflects the moment the menu appears.
    /// </summary>
    internal sealed class TrayMenu
    {
        // 100 belongs to the separate Charge to 100% item.
        private static readonly int[] QuickLimits = [60, 70, 80, 90];

        /// <summary>
        /// The icon's menu object is kept across rebuilds; only its Items collection is replaced.
        /// </summary>
        private readonly ContextMenu menu;
        private readonly Actions actions;

        private TrayMenu(ContextMenu menu, Actions actions)
        {
            this.menu = menu;
            this.actions = actions;
        }

        /// <summary>
        /// Callbacks from the caller that items invoke on click; ResumeFleet receives the capture
        /// taken when the menu was built.
        /// </summary>
        internal sealed record Actions(
            Action Open,
            Action Charging,
            Action Scheduler,
            Action<ConnectedLimitCapture> ResumeFleet,
            Action Fleet,
            Action Firmware,
            Action AppUpdates,
            Action ReleaseNotes,
            Action Quit);

        internal static void Attach(TaskbarIcon icon, Actions actions)
        {
            // An existing context menu on the icon is reused, and a new one is created only when
            // there is none.
            var menu = icon.ContextMenu ?? new ContextMenu();
            icon.ContextMenu = menu;
            var tray = new TrayMenu(menu, actions);
            // Built lazily: rebuilding on every battery/scheduler tick would close the open menu.
            menu.Opened += (_, _) => tray.Rebuild();
            // The first build runs right away, so the menu has content before it is ever opened.
            tray.Rebuild();
        }

        private void Rebuild()
        {
            try
            {
                menu.Items.Clear();
                AddStatusSection();
                menu.Items.Add(new Separator());
                AddChargeLimitSection();
                menu.Items.Add(new Separator());
                AddUpdateSection();
                menu.Items.Add(new Separator());
                AddWindowSection();
                menu.Items.Add(new Separator());
                menu.Items.Add(Item("Quit Sysanix", actions.Quit));
            }
            catch (Exception ex)
            {
                // An unbuildable menu must never strand the tray without Quit.
                LoggingHelper.Log("Tray menu could not be built: " + ex.Message);
                // Clears any items a half-built section left behind, so Quit stands alone and is
                // not appended after them.
                menu.Items.Clear();
                menu.Items.Add(Item("Quit Sysanix", actions.Quit));
            }
        }

        private void AddStatusSection()
        {
            var battery = BatteryEngine.ReadSnapshot();
            string level = battery.IsValid ? $"Battery {battery.Percent}%" : "Battery level unavailable";
            // Charging takes precedence over the line state: a charging battery on external power
            // shows "Charging".
            string detail = battery.IsCharging ? "Charging"
                : battery.Line switch
                {
                    AcLineState.Online => "On external power",
                    AcLineState.Offline => "On battery",
                    _ => "Power source unavailable",
                };
            menu.Items.Add(Header($"{level} · {detail}"));

            var control = App.ControlEngine;
            var bluetooth = App.BluetoothEngine;
            // The comparisons to true make a null engine count as disconnected.
            bool connected = control?.IsRunning == true && bluetooth?.IsConnected == true;
            // Only the first matching header is added: disconnected, then manual switch, then the
            // current charge limit. Connected implies control is non-null, which the
            // null-forgiving operator relies on.
            if (!connected)
            {
                menu.Items.Add(Header("Sysanix disconnected"));
            }
            else if (control!.ManualSwitchState().ModeEnabled)
            {
                menu.Items.Add(Header("Manual Switch is active"));
            }
            else if (ConnectedChargeLimitCommit.Capture() is { } capture &&
                     ConnectedChargeLimitCommit.IsCurrent(capture))
            {
                menu.Items.Add(Header($"Charge limit {capture.Settings.ChargeLimit}%"));
            }

            // The schedule line is only shown while a device is connected.
            string? schedule = Flatten(App.SchedulerStatusMessageHandler?.GetCurrentStatus());
            // Flatten turns a null or whitespace-only status into null, so no schedule row
            // appears.
            if (connected && schedule is not null)
            {
                menu.Items.Add(Header("Schedule: " + schedule));
            }
        }

        private void AddChargeLimitSection()
        {
            var capture = ConnectedChargeLimitCommit.Capture();
            var window = Application.Current?.MainWindow as MainWindow;
            // Usable needs a current capture, a MainWindow, and no charge-limit edit open in that
            // window.
            bool usable = capture is { } c && ConnectedChargeLimitCommit.IsCurrent(c)
                          && window is not null && !window.HasOpenChargeLimitEdit;
            // A null current value leaves every limit item unchecked.
            int? current = usable ? capture!.Value.Settings.ChargeLimit : null;

            // The quick submenu disables as a unit off the same gate the item commit re-checks,
            // so a device switch mid-menu can never commit through either path.
            var quick = new MenuItem { Header = "Set Charge Limit", IsEnabled = usable };
            foreach (int limit in QuickLimits)
            {
                // Each quick item carries the same capture as the top-level 100% and 0% items.
                quick.Items.Add(LimitItem($"{limit}%", limit, current, usable, capture));
            }

            menu.Items.Add(quick);
            menu.Items.Add(LimitItem("Charge to 100%", 100, current, usable, capture));
            menu.Items.Add(LimitItem("Pause Charging (0%)", 0, current, usable, capture));
        }

        private void AddUpdateSection()
        {
            // Sysanix's own release status, independent of the connected Sysanix.
            var updater = UpdateManager.Instance;
            // The status text is computed against the UTC time at build, so it reflects the moment
            // the menu opened.
            menu.Items.Add(Header(UpdatePresentation.StatusText(updater, DateTime.UtcNow)));
            menu.Items.Add(Item(UpdatePresentation.ButtonTitle(updater), () =>
                _ = UpdatePresentation.RunButtonAsync(updater), UpdatePresentation.ButtonEnabled(updater)));
            // Release Notes only appear when there are notes to show.
            if (UpdatePresentation.HasReleaseNotes(updater))
            {
                menu.Items.Add(Item("Release Notes", actions.ReleaseNotes));
            }
        }

        private void AddWindowSection()
        {
            menu.Items.Add(Item("Open Sysanix", actions.Open));
            menu.Items.Add(Item("Charging controls", actions.Charging));
            menu.Items.Add(Item("Scheduler…", actions.Scheduler));
            menu.Items.Add(Item("Sysanix Fleet…", actions.Fleet));
            // The click uses this build-time snapshot, not a fresh capture.
            var captured = ConnectedChargeLimitCommit.Capture();
            // The resume action stays disabled unless the connected Sysanix is the one the
            // fleet stopped and its capture is still current.
            menu.Items.Add(Item("Resume Fleet-stopped charging",
                () =>
                {
                    // With no capture the click does nothing; the item is also disabled in that
                    // case.
                    if (captured.HasValue)
                    {
                        actions.ResumeFleet.Invoke(captured.Value);
                    }
                },
                captured is { } cap && FleetController.StoppedAddress == cap.Target.Address
                    && ConnectedChargeLimitCommit.IsCurrent(cap)));

            // The version suffix appears only when PendingVersion returns a value.
            string firmware = FirmwareUpdateChecker.Instance.PendingVersion() is int v
                ? $"Firmware update… (version {v} ready)"
                : "Firmware update…";
            menu.Items.Add(Item(firmware, actions.Firmware));
            menu.Items.Add(Item("App updates…", actions.AppUpdates));
        }

        private static MenuItem LimitItem(
            string header, int value, int? current, bool enabled, ConnectedLimitCapture? capture)
        {
            // Going through Item means a throwing commit is logged and not propagated.
            var item = Item(header, () => SetChargeLimit(value, capture), enabled);
            item.IsCheckable = true;
            // Only the item whose value equals current is checked; with current 80, "80%" is
            // checked and "Charge to 100%" and "Pause Charging (0%)" are not.
            item.IsChecked = current == value;
            return item;
        }

        private static void SetChargeLimit(int limit, ConnectedLimitCapture? capture)
        {
            // Repeats the build-time gate at click time, because the main window, its edit state
            // or the capture's currency can change while the menu is open.
            if (capture is not { } c || Application.Current?.MainWindow is not MainWindow window
                || window.HasOpenChargeLimitEdit || !ConnectedChargeLimitCommit.IsCurrent(c))
            {
                return;
            }
            // The old limit comes from the captured settings and is passed to Commit along with
            // the new one.
            int previous = c.Settings.ChargeLimit;
            // One commit for both entry points: the item revalidates the same capture, so a
            // device replaced mid-menu never receives this write.
            if (ConnectedChargeLimitCommit.Commit(c, previous, limit, window))
            {
                // The window reloads its charge limit only after Commit reports success.
                window.RefreshChargeLimitFromTray();
            }
        }

        /// <summary>
        /// A disabled MenuItem serves as a non-clickable label row.
        /// </summary>
        private static MenuItem Header(string text) => new() { Header = text, IsEnabled = false };

        private static MenuItem Item(string header, Action run, bool enabled = true)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            item.Click += (_, _) =>
            {
                // One throwing action must not strand the tray without Quit.
                try { run(); }
                catch (Exception ex) { LoggingHelper.Log($"Tray menu action '{header}' failed: {ex.Message}"); }
            };
            return item;
        }

        private static string? Flatten(string? text)
        {
            // Null, empty or whitespace-only status yields null and not an empty string.
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            // A "\r\n" pair would leave an empty entry between the characters, which
            // RemoveEmptyEntries drops; "Next: 22:00\r\nOff" becomes "Next: 22:00 Off".
            var lines = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", lines).Trim();
        }
    }
}
