/*
 * Lets the user view and edit a weekly charging schedule for one device address, either for a live
 * device or for a local offline profile target. Every read goes through ReadEditableSettings,
 * which hands back null once the local target no longer matches the stored profile. Every write
 * goes through TrySaveScheduleChange, which either stores a fresh offline draft in the JSON
 * settings manager or does a compare-and-swap on SettingsManager against the enabled flag and week
 * that were read. Dialog, context-menu, toggle and clear actions build their change, and
 * CommitScheduleChange re-reads the stored week, verifies the request, mutates the week and saves.
 * The engine is only driven through LiveScheduler, and the layout switches between portrait and
 * landscape arrangements on load and on size changes.
 */
using ZenbeTro.Dialogs;
using ZenbeTro.Engines.Scheduler;
using ZenbeTro.Services.Layout;
using Newtonsoft.Json.Linq;
using ZenbeTro.Settings;
using ZenbeTro.Settings.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ZenbeTro.Pages
{
    public partial class SchedulerWindow : System.Windows.Controls.Page
    {
        /// <summary>
        /// Created once per page. Its Schedules collection is what FindParentDay searches and
        /// UpdateDeleteAllState inspects, and RefreshUI redraws it after each save attempt.
        /// </summary>
        private readonly SchedulerViewModel viewModel;
        private readonly SettingsManager settingsManager;
        private readonly SchedulerEngine schedulerEngine;
        /// <summary>
        /// Compared with the managed device address and with the shared settings' DeviceAddress. An
        /// address of 0 never yields a live engine.
        /// </summary>
        private readonly ulong deviceAddress;
        /// <summary>
        /// Null for a direct device page. Otherwise its Source selects the behavior: FreshDefaults
        /// saves an offline draft, Unavailable blocks all reads, and only Live may drive the
        /// engine.
        /// </summary>
        private readonly LocalProfileTarget? profileTarget;
        /// <summary>
        /// Raised only inside SetToggleCheckedSilently, so that setting IsChecked from code does
        /// not run the Checked/Unchecked handlers and persist the value a second time.
        /// </summary>
        private bool suppressToggleEvents;
        /// <summary>
        /// Shared singleton whose settings object is the in-memory device copy that
        /// TrySaveScheduleChange updates after a successful compare-and-swap.
        /// </summary>
        private readonly VariablesSingleton vars = VariablesSingleton.Instance;
        /// <summary>
        /// Calls ApplyShellLayout when the viewport changes. It is attached on Loaded and detached
        /// on Unloaded.
        /// </summary>
        private readonly ShellViewportWatcher shellWatcher;
        // Null until first layout so the initial pass always arranges content.
        private bool? appliedLandscape;
        // Column count of the current wide-landscape grid (0 = not laid out).
        private int appliedWideColumns;

        /// <summary>
        /// Device page without a profile target. ProfileStillCurrent is then always true, and saves
        /// go straight through SettingsManager.
        /// </summary>
        public SchedulerWindow(ulong deviceAddress, SettingsManager settingsManager, SchedulerEngine schedulerEngine)
            : this(deviceAddress, settingsManager, schedulerEngine, null)
        {
        }

        // Local profile target: the schedule is edited against that target, and a
        // fresh target is saved as a pending offline setting.
        internal SchedulerWindow(LocalProfileTarget target, SettingsManager settingsManager,
            SchedulerEngine schedulerEngine)
            : this(target.Address, settingsManager, schedulerEngine, target)
        {
        }

        /// <summary>
        /// Shared constructor that both public entry points chain to. A null profileTarget means
        /// direct device editing.
        /// </summary>
        private SchedulerWindow(ulong deviceAddress, SettingsManager settingsManager,
            SchedulerEngine schedulerEngine, LocalProfileTarget? profileTarget)
        {
            // Must run before anything else here, because UpdateDeleteAllState below touches named
            // XAML elements.
            InitializeComponent();

            this.settingsManager = settingsManager;
            this.deviceAddress = deviceAddress;
            this.schedulerEngine = schedulerEngine;
            this.profileTarget = profileTarget;

            // Only a FreshDefaults target gives the view model a delegate that reads the offline
            // schedule from the JSON settings manager. Every other case passes null.
            viewModel = new SchedulerViewModel(
                deviceAddress,
                settingsManager,
                profileTarget is { Source: LocalProfileSource.FreshDefaults }
                    ? () => OfflineLocalProfileAccess.ReadFreshSchedule(App.JsonSettingsManager)
                    : null);

            DataContext = viewModel;
            // Sets the delete buttons from the view model's initial schedules. The toggle itself
            // is synced later, on Loaded.
            UpdateDeleteAllState();

            shellWatcher = new ShellViewportWatcher(ApplyShellLayout);

            Loaded += SchedulerWindow_Loaded;
            Unloaded += SchedulerWindow_Unloaded;
        }

        private void SchedulerWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Runs on every load, so a page that is shown again reflects settings changed while it
            // was away. After that, the watcher and an immediate layout pass take over sizing.
            SyncToggleFromSettings();
            shellWatcher.Attach(this);
            ApplyShellLayout();
        }

        private void SchedulerWindow_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            shellWatcher.Detach();
        }

        private void SchedulerWindow_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            ApplyShellLayout();
        }

        /// <summary>
        /// Does nothing when no layout size is available yet. The grid columns are recomputed only
        /// in landscape. ApplyLayout runs first because it changes SchedulerScroll.Padding, which
        /// ApplyWideGridColumns subtracts.
        /// </summary>
        private void ApplyShellLayout()
        {
            if (!ShellViewport.TryLayoutSize(this, out var width, out var height))
            {
                return;
            }
            var landscape = LandscapeLayoutRules.IsLandscape(width, height);
            ApplyLayout(landscape);
            if (landscape)
            {
                ApplyWideGridColumns();
            }
        }

        // Wide landscape reflows the day tiles into a grid with a column count
        // derived from the measured width. Only when the column count changes
        // do columns/rows get rebuilt.
        private void ApplyWideGridColumns()
        {
            // Usable width is the scroll viewer's width minus its horizontal padding. A
            // non-positive result, for example before the first measure, leaves the grid
            // untouched.
            double contentWidth = SchedulerScroll.ActualWidth - SchedulerScroll.Padding.Left - SchedulerScroll.Padding.Right;
            if (contentWidth <= 0)
            {
                return;
            }
            int columns = ScheduleGridRules.ColumnsFor(contentWidth);
            // appliedWideColumns is not reset when switching to portrait. Returning to landscape
            // at the same column count therefore keeps the existing rows and columns.
            if (columns == appliedWideColumns)
            {
                return;
            }
            // Records the count before rebuilding, so later size changes that map to the same
            // count return early above.
            appliedWideColumns = columns;

            LandscapeScheduleBlock.ColumnDefinitions.Clear();
            for (int c = 0; c < columns; c++)
            {
                LandscapeScheduleBlock.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
                {
                    Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
                });
            }
            LandscapeScheduleBlock.RowDefinitions.Clear();
            int rows = ScheduleGridRules.RowsFor(columns);
            for (int r = 0; r < rows; r++)
            {
                LandscapeScheduleBlock.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
                {
                    Height = System.Windows.GridLength.Auto
                });
            }
            // Tiles are placed row-major in child order: child i goes to row i / columns and
            // column i % columns. For example, with 3 columns the eighth child (i = 7) lands in
            // row 2, column 1.
            for (int i = 0; i < LandscapeScheduleBlock.Children.Count; i++)
            {
                System.Windows.UIElement child = LandscapeScheduleBlock.Children[i];
                System.Windows.Controls.Grid.SetRow(child, i / columns);
                System.Windows.Controls.Grid.SetColumn(child, i % columns);
            }
        }

        /// <summary>
        /// appliedLandscape starts as null, so the first call always proceeds. After that, only an
        /// orientation change rearranges the content.
        /// </summary>
        private void ApplyLayout(bool landscape)
        {
            if (appliedLandscape == landscape)
            {
                return;
            }
            appliedLandscape = landscape;

            // The single MasterToggleCard is moved between two hosts. It is removed from the old
            // host before it is assigned to the new one, because a WPF element can have only one
            // logical parent at a time.
            System.Windows.Controls.ContentControl removeFrom = landscape ? PortraitToggleHost : LandscapeToggleHost;
            System.Windows.Controls.ContentControl addTo = landscape ? LandscapeToggleHost : PortraitToggleHost;
            if (ReferenceEquals(removeFrom.Content, MasterToggleCard))
            {
                removeFrom.Content = null;
            }
            if (!ReferenceEquals(addTo.Content, MasterToggleCard))
            {
                addTo.Content = MasterToggleCard;
            }

            // Only the landscape toggle host is collapsed. The portrait host stays visible and is
            // simply left empty in landscape.
            LandscapeToggleHost.Visibility = landscape ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            PortraitScheduleBlock.Visibility = landscape ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            LandscapeScheduleBlock.Visibility = landscape ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            // Landscape gets a smaller uniform page margin; portrait keeps 20px.
            SchedulerScroll.Padding = landscape ? new System.Windows.Thickness(10, 8, 10, 8) : new System.Windows.Thickness(20);
        }

        /// <summary>
        /// The icon fill comes from a shell resource chosen by the state, and the subtitle explains
        /// what the toggle does in that state.
        /// </summary>
        private void UpdateToggleText(bool enabled)
        {
            ToggleIcon.Fill = (System.Windows.Media.Brush)FindResource(enabled ? "ShellBrushAccent" : "ShellBrushTextSecondary");
            ToggleSubtitleText.Text = enabled
                ? "Your device will charge according to your schedule."
                : "Turn on to use smart charging schedules."; 
        }

        /// <summary>
        /// A null read, meaning the target is unavailable, disables the toggle and shows it as off.
        /// The check is set silently, so no save is triggered.
        /// </summary>
        private void SyncToggleFromSettings()
        {
            var schedule = ReadEditableSettings();
            // The comparison with true maps a null schedule to false.
            var enabled = schedule?.ChargingSchedulerEnabled == true;
            SchedulerToggleButton.IsEnabled = schedule is not null;
            SetToggleCheckedSilently(enabled);
            UpdateToggleText(enabled);
        }

        // A local target stays current only while it still matches the stored
        // local profile's edit target.
        private bool ProfileStillCurrent() =>
            profileTarget is not { } target
            || (target.Source is not LocalProfileSource.Unavailable
                && OfflineLocalProfilePolicy.SameEditTarget(
                    target, OfflineLocalProfileAccess.ReadLocalProfile(settingsManager, App.JsonSettingsManager).Target));

        // The single gate for every schedule read/write path: nothing is handed
        // back while the local target is unavailable, so the page can only disable
        // its controls (a null read never defaults to empty-and-enabled).
        private DeviceSettingsStructure ReadEditableSettings()
            => ProfileStillCurrent() ? viewModel.ReadSettings() : null;

        // The engine may only act while it is the live engine and the page shows
        // the device it is running for (an empty offline target never matches).
        // A box the engine does not own is saved but not charged live.
        private SchedulerEngine LiveScheduler =>
            schedulerEngine is not null && ReferenceEquals(schedulerEngine, App.SchedulerEngine)
                && (profileTarget is not { } target || target.Source == LocalProfileSource.Live)
                && ProfileStillCurrent()
                && OfflineLocalProfileAccess.ManagedDeviceAddress() == deviceAddress
                && deviceAddress != 0
                    ? schedulerEngine
                    : null;

        /// <summary>
        /// Returns early when the state already matches, so the flag is not touched. The finally
        /// block clears the flag even if a handler throws.
        /// </summary>
        private void SetToggleCheckedSilently(bool isChecked)
        {
            if (SchedulerToggleButton.IsChecked == isChecked)
            {
                return;
            }

            suppressToggleEvents = true;
            try
            {
                SchedulerToggleButton.IsChecked = isChecked;
            }
            finally
            {
                suppressToggleEvents = false;
            }
        }

        private void ToggleButton_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Skips events raised by SetToggleCheckedSilently so that syncing from settings does
            // not write back.
            if (suppressToggleEvents)
            {
                return;
            }

            SetMasterEnabledByUser(true);
        }

        private void ToggleButton_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (suppressToggleEvents)
            {
                return;
            }

            SetMasterEnabledByUser(false);
        }

        /// <summary>
        /// Persists first. If the save fails, SyncToggleFromSettings silently reverts the toggle to
        /// the stored state. The engine is acted on only after a successful save, and only when
        /// LiveScheduler yields it, so offline targets save without charging.
        /// </summary>
        private void SetMasterEnabledByUser(bool enabled)
        {
            if (!PersistSchedulerEnabled(enabled))
            {
                SyncToggleFromSettings();
                return;
            }

            UpdateToggleText(enabled);
            var engine = LiveScheduler;
            if (engine is null)
            {
                return;
            }

            if (enabled)
            {
                // Resume comes before the re-evaluation, so the check runs against an engine that
                // is no longer stopped.
                engine.Resume();
                engine.CheckScheduler(false, origin: "SetMasterEnabledByUser");
            }
            else
            {
                engine.Stop();
            }
        }

        /// <summary>
        /// Passes the enabled value it read as the expected value and null as the expected week.
        /// The week is therefore neither compared nor copied into the shared settings.
        /// Re-evaluation is off because the callers drive the engine themselves.
        /// </summary>
        private bool PersistSchedulerEnabled(bool enabled)
        {
            var schedule = ReadEditableSettings();
            if (schedule is null)
            {
                return false;
            }

            var originalEnabled = schedule.ChargingSchedulerEnabled;
            schedule.ChargingSchedulerEnabled = enabled;

            return TrySaveScheduleChange(schedule, expectedEnabled: originalEnabled, expectedWeek: null, "PersistSchedulerEnabled", reevaluate: false);
        }

        private void ScheduleButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // A schedule tile's DataContext is its ScheduleItem. The day is not stored on the
            // item, so it is found by searching.
            var button = sender as System.Windows.Controls.Button;
            if (button?.DataContext is ScheduleItem scheduleItem)
            {
                // Existing schedule - edit it
                var parentDay = FindParentDay(scheduleItem);
                if (parentDay != null)
                {
                    EditScheduleItem(parentDay.Value, scheduleItem);
                }
            }
        }

        private void AddScheduleButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            if (button?.DataContext is SchedulerModel schedulerModel)
            {
                AddNewScheduleForDay(schedulerModel.Day);
            }
        }

        /// <summary>
        /// Returns the first day whose list contains the item, or null when none does. Callers then
        /// do nothing.
        /// </summary>
        private DayOfWeek? FindParentDay(ScheduleItem scheduleItem)
        {
            // Search through all SchedulerModel items to find which day contains this schedule
            if (viewModel?.Schedules != null)
            {
                foreach (var daySchedule in viewModel.Schedules)
                {
                    if (daySchedule.Schedules.Contains(scheduleItem))
                    {
                        return daySchedule.Day;
                    }
                }
            }
            return null;
        }

        // Edit/New dialog pair for an existing or new schedule item.
        private void EditScheduleItem(DayOfWeek day, ScheduleItem scheduleItem)
        {
            // LoadStoredWeek is passed as a delegate, so the context can read the stored week when
            // it verifies the edit, not only now.
            var conflictContext = ScheduleConflictContext.ForEdit(
                day, scheduleItem, viewModel.Schedules, LoadStoredWeek);
            var scheduleDialog = new ScheduleSettingDialog(scheduleItem, isExistingSchedule: true, conflictContext);
            ShowScheduleDialog(scheduleDialog, conflictContext);
        }

        private void AddNewScheduleForDay(DayOfWeek day)
        {
            // Checks the same gate as every save before opening the dialog, so an unavailable
            // target shows a status message instead of an editor.
            if (ReadEditableSettings() is null)
            {
                ShowStatus("Connect a Sysanix to save a schedule.", isError: true);
                return;
            }

            // A new item defaults to the current local time with top-up 90 and base limit 50. The
            // dialog can change these before saving.
            var now = System.DateTime.Now;
            var scheduleItem = new ScheduleItem
            {
                Hour = now.Hour,
                Minute = now.Minute,
                TopUpLevel = 90,
                BaseLimit = 50
            };
            var conflictContext = ScheduleConflictContext.ForNew(
                day, viewModel.Schedules, LoadStoredWeek);
            var scheduleDialog = new ScheduleSettingDialog(scheduleItem, isExistingSchedule: false, conflictContext);
            ShowScheduleDialog(scheduleDialog, conflictContext);
        }

        private void ShowScheduleDialog(ScheduleSettingDialog scheduleDialog,
            ScheduleConflictContext conflictContext)
        {
            // The dialog is owned by the window hosting this page and shown modally.
            scheduleDialog.Owner = System.Windows.Window.GetWindow(this);
            // Each ScheduleUpdated event commits against the stored week. A check that is not
            // saveable is handed back to the dialog through RejectSave. The view, toggle and
            // delete buttons are refreshed either way.
            scheduleDialog.ScheduleUpdated += (s, args) =>
            {
                // Save from the stored week, and if the change does not
                // classify as a save, reject here.
                var check = CommitScheduleChange(conflictContext, args);
                if (!check.IsSaveable)
                {
                    scheduleDialog.RejectSave(check);
                }
                viewModel.RefreshUI();
                SyncToggleFromSettings();
                UpdateDeleteAllState();
            };

            scheduleDialog.ShowDialog();
        }

        // Raw stored week for classification; null when the local file is
        // unreadable, which classifies as Unavailable.
        private System.Collections.Generic.IReadOnlyList<ScheduleRowState> LoadStoredWeek()
            => ScheduleEditRevalidation.WeekOf(ReadEditableSettings());

        /// <summary>
        /// Asks a live engine to re-evaluate before navigating back. Navigation happens only when
        /// the hosting window implements IPageManager.
        /// </summary>
        private async void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            LiveScheduler?.CheckScheduler(false, origin: "CloseButton_Click");
            if (System.Windows.Window.GetWindow(this) is Common.IPageManager window)
            {
                await window.Back();
            }
        }

        private void TopUpNowButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Always enable the master toggle - top up should work regardless of schedule state
            var engine = LiveScheduler;
            // The checks short-circuit: enabling is persisted only when a live engine exists.
            // LiveScheduler is evaluated again after the save, so the same engine must still be
            // live before the charge starts.
            if (engine is null || !PersistSchedulerEnabled(true) || !ReferenceEquals(engine, LiveScheduler))
            {
                ShowStatus("Connect your device to use Top Up Now.", isError: true);
                return;
            }
            SyncToggleFromSettings();
            // Resume reports failure, for example when the saved pause cannot be cleared. In that
            // case no forced check runs.
            if (!engine.Resume())
            {
                ShowStatus("Could not clear the saved schedule pause.", isError: true);
                return;
            }
            engine.CheckScheduler(forcedStart: true, origin: "TopUpNowButton_Click");
            // A positive NextTopUpLevel is the only signal used here that an upcoming schedule
            // exists.
            var nextTop = engine.NextTopUpLevel;
            if (nextTop > 0)
            {
                // DayOfNextSchedule indexes AbbreviatedDayNames, a seven-entry Sunday-first array,
                // so it must be in the range 0–6.
                var dayName = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[engine.DayOfNextSchedule];
                ShowStatus($"Starting charge to {nextTop}% (next scheduled top-up for {dayName}, {engine.TimeOfTheNextSchedule:HH:mm})", isError: false);
            }
            else
            {
                ShowStatus("No upcoming schedules found. Please add a schedule first.", isError: true);
            }
        }

        /// <summary>
        /// The color depends only on isError. This page never hides the status text again once it
        /// has been shown.
        /// </summary>
        private void ShowStatus(string message, bool isError)
        {
            StatusText.Text = message;
            StatusText.Visibility = System.Windows.Visibility.Visible;
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(isError ? System.Windows.Media.Color.FromArgb(255, 255, 69, 58) : System.Windows.Media.Color.FromArgb(255, 48, 209, 88));
        }

        private void ClearDay_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Clearing a day needs a Button whose DataContext is that day's SchedulerModel.
            // Anything else is ignored.
            if (sender is not System.Windows.Controls.Button button || button.DataContext is not SchedulerModel schedulerModel)
            {
                return;
            }

            if (!ConfirmScheduleDeletion(
                    $"Delete {schedulerModel.Day} Schedules",
                    "This will permanently delete all scheduled charging times for the selected day.\n\nThis action cannot be undone.",
                    "Delete"))
            {
                return;
            }

            ClearSchedules(new[] { schedulerModel.Day });
        }

        private void DeleteAllSchedules_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!ConfirmScheduleDeletion(
                    "Delete All Schedules",
                    "This will permanently delete all scheduled charging times from every day of the week.\n\nThis action cannot be undone.",
                    "Delete All"))
            {
                return;
            }

            // Enum.GetValues gives all seven DayOfWeek values, so every day list is cleared.
            ClearSchedules(Enum.GetValues<DayOfWeek>());
        }

        /// <summary>
        /// Returns false when no owner window exists, so nothing is deleted without a confirmed
        /// dialog.
        /// </summary>
        private bool ConfirmScheduleDeletion(string title, string message, string action)
        {
            var owner = System.Windows.Window.GetWindow(this);
            return owner is not null && DesktopWarningDialog.Create(owner, title, message, action).ShowDialog() == true;
        }

        /// <summary>
        /// Both delete buttons are enabled only when at least one day has an item. A null view
        /// model or null schedules leaves them disabled.
        /// </summary>
        private void UpdateDeleteAllState()
        {
            var hasSchedules = viewModel?.Schedules?.Any(day => day.Schedules.Count > 0) == true;
            DeleteAllButton.IsEnabled = hasSchedules;
            DeleteAllTileButton.IsEnabled = hasSchedules;
        }

        /// <summary>
        /// Returns silently, without a status message, when the settings are unreadable or the week
        /// does not have exactly DaysInWeek entries. A null schedule also fails this length test.
        /// </summary>
        private void ClearSchedules(IEnumerable<DayOfWeek> days)
        {
            var schedule = ReadEditableSettings();
            if (schedule?.WeekScheduleArray?.Length != ScheduleConflictRules.DaysInWeek)
            {
                return;
            }

            var originalEnabled = schedule.ChargingSchedulerEnabled;
            // The snapshot is taken before the in-place Clear calls below, so the compare-and-swap
            // tests the week exactly as it was read.
            var originalWeek = JToken.FromObject(schedule.WeekScheduleArray);
            // Turn-off-after-last-removal is decided from the before/after state so
            // clearing an already-empty schedule never switches the engine off.
            var hadSchedule = HasAnySchedule(schedule);

            foreach (var day in days)
            {
                // DayOfWeek values run from Sunday = 0 to Saturday = 6 and index the week array
                // directly. Null day lists are skipped.
                schedule.WeekScheduleArray[(int)day]?.Clear();
            }

            var turnOffEngine = ScheduleTimeRules.TurnsOffAfterRemoval(
                hadSchedule, HasAnySchedule(schedule), schedule.ChargingSchedulerEnabled);
            if (turnOffEngine)
            {
                schedule.ChargingSchedulerEnabled = false;
            }

            // Uses the default re-evaluation after saving. On failure, nothing else changes and
            // the engine is left running.
            if (!TrySaveScheduleChange(schedule, expectedEnabled: originalEnabled, expectedWeek: originalWeek, "ClearSchedules"))
            {
                ShowStatus("Could not save changes to the schedule.", isError: true);
                return;
            }

            viewModel.RefreshUI();
            UpdateDeleteAllState();
            SyncToggleFromSettings();

            // The engine is stopped only after the cleared week was saved.
            if (turnOffEngine)
            {
                LiveScheduler?.Stop();
            }
        }

        /// <summary>
        /// Passes TimeOf so the shared rule can read each row's hour and minute.
        /// </summary>
        private static bool HasAnySchedule(DeviceSettingsStructure settings)
            => ScheduleTimeRules.HasAnyRealRow(settings.WeekScheduleArray, TimeOf);

        private static (int Hour, int Minute) TimeOf(DeviceSettingsStructure.ScheduleTimeStructure row)
            => (row.Hour, row.Minute);

        // A new schedule row always carries a fresh identity and the Active flag.
        private static DeviceSettingsStructure.ScheduleTimeStructure CreateScheduleRow(int day, int hour, int minute,
            int topUpLevel, int? baseLimit, bool oneTime) =>
            new()
            {
                Day = day,
                Hour = hour,
                Minute = minute,
                Active = true,
                TopupLevel = topUpLevel,
                BaseLimit = baseLimit,
                Id = Guid.NewGuid(),
                OneTime = oneTime
            };

        // Every real add/edit save enables the scheduler so a new time actually
        // charges. Clear/delete saves go through ClearSchedules and stay separate.
        private static void EnableSchedulerOnSave(DeviceSettingsStructure settings)
        {
            settings.ChargingSchedulerEnabled = true;
        }

        // Single option-write path. Fresh local target: persist through the JSON
        // manager. Real target: the SettingsManager's compare-and-swap. The
        // engine's in-RAM cache is only updated when it actually serves this device.
        private bool TrySaveScheduleChange(DeviceSettingsStructure settings, bool expectedEnabled, JToken expectedWeek, string origin, bool reevaluate = true)
        {
            // A target that has gone stale fails the save without writing anything.
            if (!ProfileStillCurrent())
            {
                return false;
            }

            if (profileTarget is { Source: LocalProfileSource.FreshDefaults })
            {
                // A fresh offline target stores a draft under the "OfflineSchedule" key. The
                // expected values are not used on this path, and no engine is touched. A null JSON
                // manager counts as failure.
                return App.JsonSettingsManager?.TrySetSetting(
                    "OfflineSchedule",
                    FreshScheduleDraft.From(settings)) == true;
            }

            // A failed compare-and-swap returns false before the in-memory copy is touched.
            if (!settingsManager.TrySaveSchedule(settings, expectedEnabled, expectedWeek))
            {
                return false;
            }

            var engine = LiveScheduler;
            var device = vars.settings;
            // The save has already succeeded. The in-memory copy is updated only when a live
            // engine serves this exact device.
            if (engine is null || device?.DeviceAddress != deviceAddress)
            {
                return true;
            }

            // Compares against the in-memory value before it is overwritten below.
            var schedulerEnabledChanged = settings.ChargingSchedulerEnabled != device.ChargingSchedulerEnabled;
            // The week is copied only when the caller supplied an expected week. A toggle-only
            // save changes just the flag.
            if (expectedWeek is not null)
            {
                device.WeekScheduleArray = settings.WeekScheduleArray;
            }
            device.ChargingSchedulerEnabled = settings.ChargingSchedulerEnabled;
            if (schedulerEnabledChanged)
            {
                // Any change to the enabled flag also clears SchedulerPauseUntil on the in-memory
                // copy.
                device.SchedulerPauseUntil = null;
            }
            if (schedulerEnabledChanged)
            {
                // Listeners are notified only when the enabled flag actually changed.
                vars.AnnounceSettingsUpdated(nameof(DeviceSettingsStructure.ChargingSchedulerEnabled));
            }

            if (reevaluate)
            {
                // Re-evaluates with the origin tagged as SchedulerWindow plus the caller's name.
                // PersistSchedulerEnabled turns this off.
                engine.CheckScheduler(false, true, $"SchedulerWindow.{origin}");
            }
            return true;
        }

        /// <summary>
        /// Returns the verification result on success. When the week is malformed or the save
        /// fails, it returns an Unavailable verdict with source index -1, which callers treat as
        /// not saveable.
        /// </summary>
        private ScheduleSaveCheck CommitScheduleChange(ScheduleConflictContext conflictContext,
            ScheduleUpdatedEventArgs args)
        {
            // Re-read (observes the file the engine may have changed),
            // resolve the source from it, and write the request on that basis.
            var schedule = ReadEditableSettings();
            // The request is built from the dialog arguments and verified against the week just
            // read, not against the view model's copy.
            var request = conflictContext.RequestFor(args);
            var check = conflictContext.Verify(request, ScheduleEditRevalidation.WeekOf(schedule));
            if (!check.IsSaveable) return check;
            // The length check comes after verification, so a week with the wrong number of days
            // is reported as Unavailable and never saved.
            if (schedule.WeekScheduleArray.Length != ScheduleConflictRules.DaysInWeek) return new ScheduleSaveCheck(ScheduleSaveVerdict.Unavailable, check.Day, -1, false); // corrupt schedule must not reach the engine

            // Optimistic concurrency: the expected-current copies the local
            // revalidation classified on. Save and verify must apply only to
            // that exact stored week.
            var expectedEnabled = schedule.ChargingSchedulerEnabled;
            // Snapshots are taken before any mutation below and serve as the compare-and-swap
            // expectations.
            var expectedWeek = JToken.FromObject(schedule.WeekScheduleArray);

            var turnOffEngine = false;
            // Removes the row at the day and source index that verification located in the stored
            // week.
            if (request.IsDelete)
            {
                var hadSchedule = HasAnySchedule(schedule);
                schedule.WeekScheduleArray[check.Day]
                    .RemoveAt(check.SourceIndex);
                // The engine only stops when the last occurrence of the week goes.
                turnOffEngine = ScheduleTimeRules.TurnsOffAfterRemoval(
                    hadSchedule, HasAnySchedule(schedule), schedule.ChargingSchedulerEnabled);
                if (turnOffEngine)
                {
                    schedule.ChargingSchedulerEnabled = false;
                }
            }
            else if (request.ApplyToAllDays)
            {
                // The occupied times are the new time and, when editing, the source row's old
                // time. Both are handed to the week planner.
                var occupied = new List<(int, int)>
                {
                    (args.Hour, args.Minute)
                };
                if (conflictContext.Source is { } rebuildSource)
                {
                    occupied.Add((rebuildSource.Hour, rebuildSource.Minute));
                }
                var rebuilt = ScheduleWeekPlanner.PlanWeek(
                    schedule.WeekScheduleArray, TimeOf, _ => false, occupied,
                    day => CreateScheduleRow(
                        day, args.Hour, args.Minute, args.TopUpLevel, args.BaseLimit, args.OneTime));
                // The planned week replaces the stored days one by one. The scheduler is then
                // enabled, as for any add or edit save.
                for (var d = 0; d < rebuilt.Length; d++)
                {
                    schedule.WeekScheduleArray[d] = rebuilt[d];
                }
                EnableSchedulerOnSave(schedule);
            }
            else
            {
                var targetDay = check.Day;
                // The day is planned as one unit with the edited or new row.
                if (check.SourceIndex >= 0)
                {
                    // The stored row is edited in place and gets a new Id. EngagedOccurrence is
                    // cleared and Active is left as it was. PlanDay is then given a predicate that
                    // identifies this exact row by reference.
                    var existingSchedule = schedule.WeekScheduleArray[targetDay][check.SourceIndex];
                    existingSchedule.Hour = args.Hour;
                    existingSchedule.Minute = args.Minute;
                    existingSchedule.TopupLevel = args.TopUpLevel;
                    existingSchedule.BaseLimit = args.BaseLimit;
                    existingSchedule.Id = Guid.NewGuid();
                    existingSchedule.OneTime = args.OneTime;
                    existingSchedule.EngagedOccurrence = null;
                    schedule.WeekScheduleArray[targetDay] = ScheduleWeekPlanner.PlanDay(
                        schedule.WeekScheduleArray[targetDay], TimeOf,
                        row => ReferenceEquals(row, existingSchedule),
                        new[] { (args.Hour, args.Minute) },
                        existingSchedule);
                }
                else
                {
                    // Adding a row creates it with a new Id and Active set, then plans the day
                    // around the new time.
                    var newSchedule = CreateScheduleRow(
                        targetDay, args.Hour, args.Minute, args.TopUpLevel, args.BaseLimit, args.OneTime);
                    schedule.WeekScheduleArray[targetDay] = ScheduleWeekPlanner.PlanDay(
                        schedule.WeekScheduleArray[targetDay], TimeOf, _ => false,
                        new[] { (args.Hour, args.Minute) }, newSchedule);
                }
                EnableSchedulerOnSave(schedule);
            }

            // A failed save becomes an Unavailable verdict, and the engine is not stopped.
            if (!TrySaveScheduleChange(schedule, expectedEnabled: expectedEnabled, expectedWeek: expectedWeek, "CommitScheduleChange"))
            {
                return new ScheduleSaveCheck(ScheduleSaveVerdict.Unavailable, check.Day, -1, false);
            }

            // The engine is stopped only after the save that removed the last occurrence
            // succeeded.
            if (turnOffEngine)
            {
                LiveScheduler?.Stop();
            }
            return check;
        }

        private void EditSchedule_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Context-menu items find the schedule tile through the menu's PlacementTarget. The
            // tile's DataContext is the ScheduleItem.
            var contextMenu = (sender as System.Windows.Controls.MenuItem)?.Parent as System.Windows.Controls.ContextMenu;
            var button = contextMenu?.PlacementTarget as System.Windows.Controls.Button;
            if (button?.DataContext is ScheduleItem scheduleItem)
            {
                var parentDay = FindParentDay(scheduleItem);
                if (parentDay != null)
                {
                    EditScheduleItem(parentDay.Value, scheduleItem);
                }
            }
        }

        private void DeleteSchedule_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Uses the same lookup through the context menu as EditSchedule_Click.
            var contextMenu = (sender as System.Windows.Controls.MenuItem)?.Parent as System.Windows.Controls.ContextMenu;
            var button = contextMenu?.PlacementTarget as System.Windows.Controls.Button;
            if (button?.DataContext is not ScheduleItem scheduleItem)
            {
                return;
            }
            var parentDay = FindParentDay(scheduleItem);
            if (parentDay == null)
            {
                return;
            }
            if (!ConfirmScheduleDeletion(
                    "Delete Schedule",
                    "Are you sure you want to delete this schedule? This action cannot be undone.",
                    "Delete"))
            {
                return;
            }

            // Re-read through ReadEditableSettings behind the local-profile gate.
            var conflictContext = ScheduleConflictContext.ForEdit(
                parentDay.Value, scheduleItem, viewModel.Schedules, LoadStoredWeek);
            // A delete is committed through the same verified path as an edit, with the hour and
            // minute both set to -1.
            var check = CommitScheduleChange(conflictContext, new ScheduleUpdatedEventArgs { Hour = -1, Minute = -1 });

            // The view and delete buttons are refreshed even when the delete was rejected, so they
            // show the re-read state.
            viewModel.RefreshUI();
            UpdateDeleteAllState();

            if (!check.IsSaveable)
            {
                // A rejection is explained in a warning box owned by the hosting window.
                var (title, message) = ScheduleSettingDialog.DescribeRejection(check, -1, -1);
                System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), message, title,
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Behaves the same as AddScheduleButton_Click for a button bound to a day's
        /// SchedulerModel.
        /// </summary>
        private void AddSchedule_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            if (button?.DataContext is SchedulerModel schedulerModel)
            {
                AddNewScheduleForDay(schedulerModel.Day);
            }
        }
    }
}
