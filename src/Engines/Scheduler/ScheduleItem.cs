/*
 * View model for one scheduled charge row. It holds an hour, a minute, a top-up percent, an
 * optional base limit and a one-time flag, and derives display text, capsule fill fractions,
 * colour brushes, a once marker and an accessibility summary from them. Each setter writes its
 * field only when the value differs, then raises change events for every derived property, so
 * bound views refresh together. Hour and Minute both at -1 mark an unset row, and most of the text
 * then falls back to placeholders.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace ZenbeTro.Engines.Scheduler
{
    public class ScheduleItem : INotifyPropertyChanged
    {
        private int hour;
        private int minute;
        private int topUpLevel;
        /// <summary>
        /// Null means no base limit. The row then shows "Off", a zero fill and the grey brush.
        /// </summary>
        private int? baseLimit;
        private bool oneTime;

        /// <summary>
        /// Plain auto-properties with no change notification, so bound views are not told when they
        /// change.
        /// </summary>
        public Guid? Id { get; set; }
        public bool Active { get; set; } = true;

        /// <summary>
        /// Not notified and not read anywhere in this class.
        /// </summary>
        public DateTime? EngagedOccurrence { get; set; }
        /// <summary>Base level (stop charging at this percent)</summary>
        public int? BaseLimit
        {
            get { return baseLimit; }
            set
            {
                // Compares int? values, so a change from null to a number or back counts as a
                // change.
                if (baseLimit != value)
                {
                    baseLimit = value;
                    // Only the derived properties are announced here. No event is raised under the
                    // name BaseLimit itself.
                    UpdateScheduleInfo();
                }
            }
        }

        /// <summary>One time only</summary>
        public bool OneTime
        {
            get { return oneTime; }
            set
            {
                if (oneTime != value)
                {
                    oneTime = value;
                    // As with BaseLimit, only the derived properties are announced, not OneTime.
                    UpdateScheduleInfo();
                }
            }
        }

        /// <summary>Checks if the schedule is empty (default/new state)</summary>
        public bool IsEmpty => Hour == -1 && Minute == -1;

        /// <summary>Hour of the day (0-23)</summary>
        public int Hour
        {
            get => hour;
            set
            {
                if (hour != value)
                {
                    hour = value;
                    // CallerMemberName supplies "Hour" as the property name.
                    NotifyPropertyChanged();
                    UpdateScheduleInfo();
                }
            }
        }

        /// <summary>Minute of the hour (0-59)</summary>
        public int Minute
        {
            get => minute;
            set
            {
                if (minute != value)
                {
                    minute = value;
                    NotifyPropertyChanged();
                    UpdateScheduleInfo();
                }
            }
        }

        /// <summary>Top-up level percentage (0-100)</summary>
        public int TopUpLevel
        {
            get => topUpLevel;
            set
            {
                if (topUpLevel != value)
                {
                    topUpLevel = value;
                    NotifyPropertyChanged();
                    UpdateScheduleInfo();
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Hour 7, Minute 5, TopUpLevel 80 with OneTime gives "07:05 - 80% · Once".
        /// </summary>
        public string ScheduleInfo
        {
            get
            {
                if (!IsEmpty)
                    return $"{Hour:00}:{Minute:00} - {TopUpLevel}%{(OneTime ? " · Once" : "")}";
                return "No schedule";
            }
        }

        public string EndTimeText => !IsEmpty ? $"{Hour:00}:{Minute:00}" : "--:--";

        /// <summary>
        /// Static and shared by every row. The Soft variants use alpha 204 instead of 255, so they
        /// draw partly transparent.
        /// </summary>
        private static readonly Brush Red = Frozen(255, 255, 69, 58);
        private static readonly Brush Orange = Frozen(255, 255, 159, 10);
        private static readonly Brush Yellow = Frozen(255, 255, 214, 10);
        private static readonly Brush Green = Frozen(255, 48, 209, 88);
        private static readonly Brush Blue = Frozen(255, 10, 132, 255);
        private static readonly Brush RedSoft = Frozen(204, 255, 69, 58);
        private static readonly Brush OrangeSoft = Frozen(204, 255, 159, 10);
        private static readonly Brush YellowSoft = Frozen(204, 255, 214, 10);
        private static readonly Brush GreenSoft = Frozen(204, 48, 209, 88);
        private static readonly Brush BlueSoft = Frozen(204, 10, 132, 255);
        private static readonly Brush OffBrush = Frozen(255, 107, 115, 133);

        /// <summary>
        /// Freezing makes the brush immutable and usable from any thread, which lets one static
        /// instance serve every row.
        /// </summary>
        private static Brush Frozen(byte a, byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Out-of-range input is clamped first: 120 gives 1.0, -5 gives 0.0 and 45 gives 0.45.
        /// </summary>
        private static double Fraction(int percent) =>
            Math.Clamp(percent, 0, 100) / 100.0;

        /// <summary>
        /// Upper bounds are inclusive: 20 is red, 21 is orange and 81 is blue.
        /// </summary>
        private static Brush BaseColor(int percent)
        {
            if (percent <= 20) return Red;
            if (percent <= 40) return Orange;
            if (percent <= 60) return Yellow;
            if (percent <= 80) return Green;
            return Blue;
        }

        /// <summary>
        /// Bands differ from BaseColor: 80 is green here and also green as a base, but 84 is green
        /// here and blue as a base.
        /// </summary>
        private static Brush TopUpColor(int percent)
        {
            if (percent <= 30) return RedSoft;
            if (percent <= 50) return OrangeSoft;
            if (percent <= 70) return YellowSoft;
            if (percent <= 85) return GreenSoft;
            return BlueSoft;
        }

        /// <summary>"20%"</summary>
        public string BaseLevelText => BaseLimit.HasValue ? $"{BaseLimit.Value}%" : "Off";
        /// <summary>"80%"</summary>
        public string TopUpLevelText => $"{TopUpLevel}%";

        /// <summary>Filled fraction of the capsule for the base level.</summary>
        public double BaseFillFraction => BaseLimit.HasValue ? Fraction(BaseLimit.Value) : 0;
        /// <summary>Filled fraction of the capsule for the top-up level.</summary>
        public double TopUpFillFraction => Fraction(TopUpLevel);

        /// <summary>Color for the base level.</summary>
        public Brush BaseLevelBrush => BaseLimit.HasValue ? BaseColor(BaseLimit.Value) : OffBrush;
        /// <summary>Color for the top-up level.</summary>
        public Brush TopUpLevelBrush => TopUpColor(TopUpLevel);

        /// <summary>Visible when OneTime, else collapsed.</summary>
        public Visibility OnceVisibility => OneTime ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>UIA accessibility description for the row.</summary>
        public string AccessibleSummary
        {
            // Example: "Schedule ending 07:05, base level 20%, top-up level 80%, one time only".
            get
            {
                if (IsEmpty) return "No schedule";
                string baseText = BaseLimit.HasValue ? "base level " + BaseLevelText : "no base limit";
                string once = OneTime ? ", one time only" : "";
                return $"Schedule ending {EndTimeText}, {baseText}, top-up level {TopUpLevelText}{once}";
            }
        }

        protected virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Every derived property is announced whatever input changed, so any new derived property
        /// must be added here or its binding goes stale.
        /// </summary>
        private void UpdateScheduleInfo()
        {
            // Update the associated properties
            NotifyPropertyChanged(nameof(IsEmpty));
            NotifyPropertyChanged(nameof(ScheduleInfo));
            NotifyPropertyChanged(nameof(EndTimeText));
            NotifyPropertyChanged(nameof(BaseLevelText));
            NotifyPropertyChanged(nameof(TopUpLevelText));
            NotifyPropertyChanged(nameof(BaseFillFraction));
            NotifyPropertyChanged(nameof(TopUpFillFraction));
            NotifyPropertyChanged(nameof(BaseLevelBrush));
            NotifyPropertyChanged(nameof(TopUpLevelBrush));
            NotifyPropertyChanged(nameof(OnceVisibility));
            NotifyPropertyChanged(nameof(AccessibleSummary));
        }
    }
}
