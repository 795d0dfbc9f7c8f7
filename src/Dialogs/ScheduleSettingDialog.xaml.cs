using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenbeTro.Engines.Scheduler;
using System;

namespace ZenbeTro.Dialogs
{
    public partial class ScheduleSettingDialog : Window
    {
        private readonly ScheduleItem currentScheduleItem;
        private readonly ScheduleConflictContext conflictContext;

        // What refused the save, if anything. Set by RejectSave while ScheduleUpdated
        // is being raised and read right after it: the event is synchronous, so by the
        // time it returns the answer is known and TrySubmit doesn't have to ask again.
        private ScheduleSaveCheck? pendingRejection;

        // The wheel being dragged, where the drag started and the index it started on.
        private ListBox? draggingWheel;
        private Point wheelDragOrigin;
        private int wheelDragIndex;

        public string NewScheduleInfo { get; private set; } = null!;
        public event EventHandler<ScheduleUpdatedEventArgs>? ScheduleUpdated;
        private DayOfWeek DayOfWeek { get; set; }
        private static readonly string[] WeekdayEmoji = { "☀\uFE0F", "🌙", "🔥", "🌿", "⚡\uFE0F", "🎉", "🌟" };
        public bool SetForEntireWeek { get; set; }
        public bool IsExistingSchedule { get; }
        public Visibility LegacyBaseToggleVisibility { get; private set; }

        public ScheduleSettingDialog(ScheduleItem scheduleItem, bool isExistingSchedule, ScheduleConflictContext conflictContext)
        {
            InitializeComponent();
            // The base-limit toggle is shown only for an existing schedule saved without a base
            // limit; new schedules and ones that already have a limit keep it hidden.
            LegacyBaseToggleVisibility = isExistingSchedule && scheduleItem.BaseLimit is null ? Visibility.Visible : Visibility.Collapsed;
            // Set after LegacyBaseToggleVisibility so the binding reads its final value; the
            // property raises no change notification.
            DataContext = this;
            SourceInitialized += (_, _) => SizeForOwner();
            currentScheduleItem = scheduleItem;
            this.conflictContext = conflictContext ?? throw new ArgumentNullException(nameof(conflictContext));
            IsExistingSchedule = isExistingSchedule;
            DayOfWeek = conflictContext.ValidationDay;

            Title = IsExistingSchedule ? "Edit Schedule" : "New Schedule";
            // The emoji table is indexed by DayOfWeek, so it needs exactly seven entries, Sunday
            // first.
            DayEmojiText.Text = WeekdayEmoji[(int)conflictContext.ValidationDay];
            DayText.Text = $"for {conflictContext.ValidationDay}";
            OnceCheckBox.IsChecked = scheduleItem.OneTime;
            PopulateTimePickers();

            // A top-up level of 0 or less is taken as unset and opens at 80.
            TopUpLevelSlider.Value = scheduleItem.TopUpLevel > 0 ? scheduleItem.TopUpLevel : 80;
            UseBaseLimit.IsChecked = scheduleItem.BaseLimit is not null;
            // Without a saved base limit the slider starts at 80, or lower if the top-up level is
            // lower: for a top-up of 60 it starts at 60.
            BaseLimitSlider.Value = scheduleItem.BaseLimit ?? Math.Min(80, (int)TopUpLevelSlider.Value);

            // A brand-new schedule opens on the current time.
            var now = DateTime.Now;
            // -1 marks an unset time; the hour and minute are used directly as indexes, because
            // item i of each wheel is the number i.
            HourComboBox.SelectedIndex = scheduleItem.Hour == -1 ? now.Hour : scheduleItem.Hour;
            MinuteComboBox.SelectedIndex = scheduleItem.Minute == -1 ? now.Minute : scheduleItem.Minute;

            DeleteScheduleButton.Visibility = IsExistingSchedule ? Visibility.Visible : Visibility.Collapsed;
            UpdateValidation();
        }

        private void PopulateTimePickers()
        {
            for (int hour = 0; hour < 24; hour++)
            {
                HourComboBox.Items.Add(hour.ToString("00"));
            }
            for (int minute = 0; minute < 60; minute++)
            {
                MinuteComboBox.Items.Add(minute.ToString("00"));
            }
            // The constructor replaces these selections; they only make sure that each wheel has a
            // selection once it has been filled.
            HourComboBox.SelectedIndex = 0;
            MinuteComboBox.SelectedIndex = 0;
        }

        private string? GetValidationMessage() => ScheduleLevelRules.ValidationMessage((int)TopUpLevelSlider.Value, EnteredBaseLimit());
        /// <summary>
        /// Whether the base limit counts at all depends on the toggle; ScheduleLevelRules decides
        /// what is saved when it is off.
        /// </summary>
        private int? EnteredBaseLimit() => ScheduleLevelRules.SavedBaseLimit(UseBaseLimit.IsChecked == true, (int)BaseLimitSlider.Value);

        private void UpdateValidation()
        {
            // The slider's first ValueChanged fires while the layout is still loading,
            // before the controls below have been set. Nothing is valid yet anyway.
            if (ValidationText is null || SaveButton is null) return;
            var message = GetValidationMessage();
            ValidationText.Text = message ?? string.Empty;
            ValidationText.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
            // Disable Save rather than letting it close and warn afterwards.
            SaveButton.IsEnabled = message is null;
        }

        private void Inputs_Changed(object sender, RoutedEventArgs e) => UpdateValidation();
        private void Combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateValidation();

            // Scroll the wheel to its new selection once layout has caught up.
            if (sender is ListBox wheel)
            {
                // Deferred to Loaded priority because the scroller's extent isn't updated yet when
                // the selection changes.
                wheel.Dispatcher.BeginInvoke(() => CentreWheel(wheel), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        // A collapsed wheel cannot scroll, so an opening wheel is scrolled to its selection again.
        private void TimeWheel_VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is ListBox wheel && wheel.IsVisible)
            {
                wheel.Dispatcher.BeginInvoke(() => CentreWheel(wheel), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        // The window takes 48 off its owner's width and 24 off its height, capped at
        // 600x750, falling back to the work area when there is no sized owner. It runs
        // on SourceInitialized because the owner is assigned after the constructor.
        private void SizeForOwner()
        {
            var ownerWidth = Owner?.ActualWidth > 0 ? Owner.ActualWidth : SystemParameters.WorkArea.Width;
            var ownerHeight = Owner?.ActualHeight > 0 ? Owner.ActualHeight : SystemParameters.WorkArea.Height;

            Width = Math.Min(600, Math.Max(1, ownerWidth - 48));
            Height = Math.Min(750, Math.Max(1, ownerHeight - 24));
        }

        private static ScrollViewer? WheelScroller(DependencyObject parent)
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is ScrollViewer scroller) return scroller;
                if (WheelScroller(child) is { } nested) return nested;
            }
            return null;
        }

        private static void CentreWheel(ListBox wheel)
        {
            // Each wheel row is 30 high.
            if (wheel.SelectedIndex < 0) return;
            // Scrolling by index times row height puts the selected row at the top of the
            // viewport.
            WheelScroller(wheel)?.ScrollToVerticalOffset(wheel.SelectedIndex * 30);
        }

        private static void SelectWheelIndex(ListBox wheel, int index)
        {
            // Clamped to 0..Count-1, so going past either end stays on the first or last row
            // instead of clearing the selection.
            wheel.SelectedIndex = Math.Max(0, Math.Min(wheel.Items.Count - 1, index));
        }

        // One notch of the mouse wheel moves one row.
        private void TimeWheel_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var wheel = (ListBox)sender;
            // A positive Delta (wheel away from the user) moves up one row, whatever the size of
            // the notch.
            SelectWheelIndex(wheel, wheel.SelectedIndex + (e.Delta > 0 ? -1 : 1));
            e.Handled = true;
        }

        private void TimeWheel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var wheel = (ListBox)sender;
            wheel.Focus();
            var position = e.GetPosition(wheel);
            // A click moves the selection by the rows between the click and the centre
            // row, clamped to the ends of the list, and then starts a drag.
            SelectWheelIndex(wheel, wheel.SelectedIndex + (int)Math.Floor((position.Y - 45) / 30));
            draggingWheel = wheel;
            wheelDragOrigin = position;
            // The drag is measured from the index after the click's own move, so the click and the
            // drag don't add together.
            wheelDragIndex = wheel.SelectedIndex;
            wheel.CaptureMouse();
            e.Handled = true;
        }

        private void TimeWheel_MouseMove(object sender, MouseEventArgs e)
        {
            if (sender != draggingWheel || e.LeftButton != MouseButtonState.Pressed) return;
            var wheel = (ListBox)sender;
            var distance = e.GetPosition(wheel).Y - wheelDragOrigin.Y;
            // Dragging down by one row height moves the selection up one row, like a physical
            // wheel. A 45 drag gives round(1.5)=2, so -2 rows, because midpoints round away from
            // zero.
            SelectWheelIndex(wheel, wheelDragIndex - (int)Math.Round(distance / 30, MidpointRounding.AwayFromZero));
            e.Handled = true;
        }

        // A wheel that loses its capture drops the drag with it.
        private void TimeWheel_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (sender == draggingWheel) draggingWheel = null;
        }

        private void TimeWheel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender != draggingWheel) return;
            // Releasing capture raises LostMouseCapture, which already clears draggingWheel;
            // setting it again here does no harm.
            draggingWheel.ReleaseMouseCapture();
            draggingWheel = null;
            e.Handled = true;
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            => UpdateValidation();

        private void SetTimeButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing the toggle collapses the time wheels through the visibility binding.
            TimeToggle.IsChecked = false;
            TimeToggle.Focus();
        }

        public void RejectSave(ScheduleSaveCheck check)
        {
            pendingRejection = check;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a selected time there is nothing to save.
            if (HourComboBox.SelectedItem is null || MinuteComboBox.SelectedItem is null)
            {
                // This closes the dialog as accepted even though nothing was saved, so callers
                // must rely on the event and not on DialogResult.
                DialogResult = true; // Close with no ScheduleUpdated.
                return;
            }

            // The same verdict GetValidationMessage gave the button; check again before saving.
            if (GetValidationMessage() is not null)
            {
                UpdateValidation();
                return;
            }

            int hour;
            int minute;
            // The items are "00".."59" strings, so parsing gives back the same number as the
            // selected index.
            if (!int.TryParse(HourComboBox.SelectedItem.ToString(), out hour) ||
                !int.TryParse(MinuteComboBox.SelectedItem.ToString(), out minute))
            {
                return;
            }

            SetForEntireWeek = EntireWeekCheckBox.IsChecked == true;
            var args = new ScheduleUpdatedEventArgs
            {
                DayOfWeek = DayOfWeek,
                SetForEntireWeek = SetForEntireWeek,
                Hour = hour,
                Minute = minute,
                TopUpLevel = (int)TopUpLevelSlider.Value,
                OneTime = OnceCheckBox.IsChecked == true,
                BaseLimit = EnteredBaseLimit()
            };
            // The dialog stays open when the save is refused, so the user can choose another time.
            if (TrySubmit(args)) DialogResult = true;
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // An hour and minute of -1 ask for the schedule to be removed.
            if (!IsExistingSchedule) return;
            if (DesktopWarningDialog.Create(this, "Delete Schedule", "Are you sure you want to delete this schedule? This action cannot be undone.", "Delete").ShowDialog() != true) return;
            // Day, week and once are left at their defaults; for a deletion only the -1 time is
            // meaningful, and TopUpLevel 80 is only a placeholder level.
            var args = new ScheduleUpdatedEventArgs
            {
                Hour = -1,
                Minute = -1,
                TopUpLevel = 80
            };
            if (TrySubmit(args)) DialogResult = true;
        }

        /// <summary>
        /// Checks the save against the current schedule, fires ScheduleUpdated and reports
        /// whether the save stood. The event is synchronous; a subscriber refuses the save
        /// by calling RejectSave before it returns, and the reason is then shown.
        /// </summary>
        private bool TrySubmit(ScheduleUpdatedEventArgs args)
        {
            // The save is first checked against what is stored now, so a change made while the
            // editor was open is refused before any subscriber sees it.
            var check = conflictContext.VerifyCurrent(conflictContext.RequestFor(args));
            if (!check.IsSaveable)
            {
                ShowRejection(check, args.Hour, args.Minute);
                return false;
            }

            // Cleared before raising the event so that only a RejectSave made by this save's
            // subscribers counts.
            pendingRejection = null;
            ScheduleUpdated?.Invoke(this, args);
            // A subscriber that calls RejectSave during Invoke leaves its check here; null means
            // nobody objected. Clearing it before and after keeps a refusal from one submit from
            // leaking into the next.
            if (pendingRejection is not { } rejected) return true;

            pendingRejection = null;
            ShowRejection(rejected, args.Hour, args.Minute);
            return false;
        }

        private void ShowRejection(ScheduleSaveCheck check, int hour, int minute)
        {
            var (title, message) = DescribeRejection(check, hour, minute);
            MessageBox.Show(this, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // The title and message shown for a refused save, from the reason it was refused.
        public static (string Title, string Message) DescribeRejection(ScheduleSaveCheck check, int hour, int minute)
        {
            // Day is stored as an integer matching DayOfWeek, with Sunday as 0.
            var day = (DayOfWeek)check.Day;
            const string nothingSaved = "Nothing was saved. Close this editor and open the schedule again to see the current week.";

            switch (check.Verdict)
            {
                case ScheduleSaveVerdict.SourceRemoved:
                    return ("Schedule Changed", $"This schedule was removed while the editor was open, for example by a Fleet change.\n\n{nothingSaved}");

                case ScheduleSaveVerdict.SourceChanged:
                    return ("Schedule Changed", $"This schedule was changed while the editor was open, for example by a Fleet change.\n\n{nothingSaved}");

                case ScheduleSaveVerdict.RowChanged:
                    return ("Schedule Changed", $"A schedule on {day} changed while the editor was open, and this save would replace it.\n\n{nothingSaved}");

                case ScheduleSaveVerdict.Conflict:
                    return check.AddedSinceOpened
                        ? ("Schedule Changed", $"A schedule was added at {hour:00}:{minute:00} on {day} while the editor was open.\n\nNothing was saved. Please choose a different time.")
                        : ("Schedule Conflict", $"⚠\uFE0F A schedule already exists at {hour:00}:{minute:00} on {day}.\n\nPlease choose a different time or edit the existing schedule.");

                // Any other verdict, including ones added later, is shown as an unreadable stored
                // schedule.
                default:
                    return ("Schedule Unavailable", "The stored schedule could not be read, so nothing was saved.");
            }
        }
    }
}
