/*
 * View model for one weekday's tile. It holds that day's ScheduleItem rows and derives an emoji,
 * names, a count label and visibilities for the empty hint. The constructor subscribes to the
 * collection it creates, so adds and removals refresh the count and visibility bindings.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ZenbeTro.Engines.Scheduler
{
    public class SchedulerModel : INotifyPropertyChanged
    {
        public DayOfWeek Day { get; set; }

        // Emoji and short name for the day tiles on the timeline.
        private static readonly string[] DayEmojis = ["☀️", "🌙", "🔥", "🌿", "⚡️", "🎉", "🌟"];
        private static readonly string[] DayShortNames = ["Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat"];
        /// <summary>
        /// Indexed by the enum's number, Sunday 0 to Saturday 6, matching the array order. A Day
        /// outside that range throws.
        /// </summary>
        public string DayEmoji => DayEmojis[(int)Day];
        public string DayShort => DayShortNames[(int)Day];
        public string DayName => Day.ToString();

        private ObservableCollection<ScheduleItem>? schedules;

        public ObservableCollection<ScheduleItem> Schedules
        {
            // Created lazily, so this getter never returns null.
            get => schedules ??= new ObservableCollection<ScheduleItem>();
            set
            {
                // Only the constructor attaches the CollectionChanged handler. A collection
                // assigned later is announced here, but its own adds and removals raise no count
                // updates.
                schedules = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(ScheduleCount));
                NotifyPropertyChanged(nameof(HasNoSchedules));
            }
        }

        // Summary for the day's tile in calendar mode ("3 schedules" for several).
        public string ScheduleCount
        {
            get
            {
                int n = Schedules?.Count ?? 0;
                // 0 gives "No schedules", 1 gives "1 schedule" and 3 gives "3 schedules".
                return n == 0 ? "No schedules" : $"{n} schedule{(n == 1 ? "" : "s")}";
            }
        }

        // Visibility for the empty hint in calendar mode.
        public Visibility HasNoSchedules =>
            (Schedules?.Count ?? 0) == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Inverse of HasNoSchedules.
        public Visibility HasSchedules =>
            (Schedules?.Count ?? 0) > 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Create a schedule model with proper initialization</summary>
        public SchedulerModel()
        {
            // Initialize Schedules first
            Schedules = new ObservableCollection<ScheduleItem>();

            // Notify schedule count changes
            Schedules.CollectionChanged += (s, e) =>
            {
                // Raised on every collection change, including moves and replacements, whether or
                // not the count moved.
                NotifyPropertyChanged(nameof(ScheduleCount));
                NotifyPropertyChanged(nameof(HasNoSchedules));
                NotifyPropertyChanged(nameof(HasSchedules));
            };

        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
