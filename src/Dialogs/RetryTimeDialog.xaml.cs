/*
 * A modal WPF window where the user picks a retry delay in minutes. Clicking the value card opens
 * an overlay with two list wheels, one for hours and one for minutes; the mouse wheel, a press or
 * a vertical drag moves their selection, and each change is re-centred after layout. Set copies
 * the wheel values into CurrentMinutes, clamped between MinimumMinutes and MaxMinutes, while
 * Cancel or Enter closes the overlay without applying them. OK copies CurrentMinutes into
 * SelectedMinutes and closes with a true DialogResult. The window is its own DataContext and
 * raises change notifications so the XAML bindings track its properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZenbeTro.Services.Layout;

namespace ZenbeTro.Dialogs
{
    public partial class RetryTimeDialog : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Lower bound applied in SetPickedTime_Click, so a 0h0m pick becomes 1 minute.
        /// </summary>
        private const int MinimumMinutes = 1;

        // ── Time wheel limits ────────────────────────────────────────────────
        // The wheel pickers are generated from this range. The chosen value is
        // still clamped to MaxMinutes when it is applied.
        private const int PickerMaxHours = 1000; // hidden hour options: 0..1000
        private const int PickerMaxMinutes = 59; // hidden minute options: 0..59
        // ─────────────────────────────────────────────────────────────────────

        public List<int> HourOptions { get; } = Enumerable.Range(0, PickerMaxHours + 1).ToList();
        public List<int> MinuteOptions { get; } = Enumerable.Range(0, PickerMaxMinutes + 1).ToList();

        // Maximum selectable time in minutes.  Default is 2000 (~33.3 hours).
        public int MaxMinutes { get; set; } = 2000;

        public RetryTimeDialog()
        {
            InitializeComponent();

            DialogWindowFit.Attach(this);

            // Makes the window's own properties the binding source for the XAML.
            DataContext = this;
        }

        /// <summary>
        /// Set only by OKButton_Click, so it keeps its previous value, initially 0, when the dialog
        /// is cancelled.
        /// </summary>
        public int SelectedMinutes { get; private set; }

        // ── Message bound to XAML ────────────────────────────────────────────
        private string _message = "";
        public string Message
        {
            get => _message;
            set { _message = value; OnPropertyChanged(nameof(Message)); }
        }

        // ── Tap-to-open time picker ──────────────────────────────────────────
        private int _currentMinutes = 60;
        /// <summary>
        /// The setter does no clamping, and it also notifies TimeDisplay because that text is
        /// computed from this value.
        /// </summary>
        public int CurrentMinutes
        {
            get => _currentMinutes;
            set
            {
                _currentMinutes = value;
                OnPropertyChanged(nameof(CurrentMinutes));
                OnPropertyChanged(nameof(TimeDisplay));
            }
        }

        public string TimeDisplay => FormatMinutes(CurrentMinutes);

        private bool _isTimePickerOpen;
        public bool IsTimePickerOpen
        {
            get => _isTimePickerOpen;
            private set { _isTimePickerOpen = value; OnPropertyChanged(nameof(IsTimePickerOpen)); }
        }

        private int _pickerHours;
        public int PickerHours
        {
            get => _pickerHours;
            set
            {
                _pickerHours = value;
                OnPropertyChanged(nameof(PickerHours));
                OnPropertyChanged(nameof(PickerTimeDisplay));
            }
        }

        private int _pickerMinutes;
        public int PickerMinutes
        {
            get => _pickerMinutes;
            set
            {
                _pickerMinutes = value;
                OnPropertyChanged(nameof(PickerMinutes));
                OnPropertyChanged(nameof(PickerTimeDisplay));
            }
        }

        public string PickerTimeDisplay => FormatMinutes(PickerHours * 60 + PickerMinutes);

        // Formats a minute count as hours and minutes, e.g. 1h5m.
        private static string FormatMinutes(int m)
        {
            // For example, 125 gives "2h5m" and 60 gives "1h0m".
            return string.Format("{0}h{1}m", m / 60, m % 60);
        }

        private void OpenTimePicker()
        {
            // Seeds the wheels from the current value, for example 125 minutes splits into 2 hours
            // and 5 minutes.
            PickerHours = CurrentMinutes / 60;
            PickerMinutes = CurrentMinutes % 60;
            IsTimePickerOpen = true;
            MainEditor.IsEnabled = false; // block input to the layers behind
            // Move focus into the picker only after it has been laid out.
            // Checking IsTimePickerOpen at run time also lets a same-click
            // Cancel win against this deferred focus.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (IsTimePickerOpen) HoursCombo.Focus();
            }));
        }

        private void CloseTimePicker()
        {
            IsTimePickerOpen = false;
            MainEditor.IsEnabled = true;
            // A drag can still hold mouse capture when the picker closes, so the capture is
            // released and the drag state is cleared here.
            if (draggingWheel != null)
            {
                draggingWheel.ReleaseMouseCapture();
                draggingWheel = null;
            }
            ValueCard.Focus();
        }

        private static ScrollViewer FindWheelScroller(DependencyObject parent)
        {
            // Depth-first search of the visual tree that returns the first ScrollViewer it finds,
            // or null when the tree has none.
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is ScrollViewer viewer) return viewer;
                ScrollViewer found = FindWheelScroller(child);
                if (found != null) return found;
            }
            return null;
        }

        // Keeps the selected item centred on the highlight band.
        private static void CentreWheel(ListBox wheel)
        {
            if (!wheel.IsVisible || wheel.SelectedIndex < 0) return;
            ScrollViewer scroller = FindWheelScroller(wheel);
            // Each row is 30 units tall, so index 4 scrolls to offset 120.
            scroller?.ScrollToVerticalOffset(wheel.SelectedIndex * 30.0);
        }

        private void Wheel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Deferred to Loaded priority so that the scroll happens after layout has caught up
            // with the new selection.
            if (sender is ListBox wheel)
                wheel.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => CentreWheel(wheel)));
        }

        private void Wheel_VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // CentreWheel skips hidden wheels, so a wheel is centred again once the picker makes
            // it visible.
            if (sender is ListBox wheel && wheel.IsVisible)
                wheel.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => CentreWheel(wheel)));
        }

        private static void SelectWheelIndex(ListBox wheel, int index)
        {
            // Callers return early on an empty wheel, because Clamp would throw when the maximum
            // is -1 and below the minimum of 0.
            index = Math.Clamp(index, 0, wheel.Items.Count - 1);
            wheel.SelectedIndex = index;
        }

        private void Wheel_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            ListBox wheel = (ListBox)sender;
            if (wheel.Items.Count == 0 || e.Delta == 0) return;
            // Moves exactly one row per event, whatever the size of the delta; scrolling up (a
            // positive delta) moves toward lower values.
            SelectWheelIndex(wheel, wheel.SelectedIndex + (e.Delta > 0 ? -1 : 1));
            e.Handled = true;
        }

        // Vertical drag moves selection by 30px-row steps.
        private ListBox draggingWheel;
        private Point wheelDragOrigin;
        private int wheelDragIndex;

        private void Wheel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ListBox wheel = (ListBox)sender;
            if (wheel.Items.Count == 0) return;
            wheel.Focus();
            // The selected row sits 60px below the top of the wheel; a press
            // selects the row under the pointer relative to it.
            Point pos = e.GetPosition(wheel);
            // For example, a press at Y=100 gives floor(40/30)=1, the next row, and a press at
            // Y=50 gives floor(-10/30)=-1, the previous row, while presses from 60 up to 90 keep
            // the current row.
            SelectWheelIndex(wheel, wheel.SelectedIndex + (int)Math.Floor((pos.Y - 60.0) / 30.0));
            // Drag state is recorded only if capture succeeds; otherwise the press acts as a plain
            // click.
            if (wheel.CaptureMouse())
            {
                draggingWheel = wheel;
                wheelDragOrigin = pos;
                // The drag is measured from the index chosen by the press, not from the selection
                // before it.
                wheelDragIndex = wheel.SelectedIndex;
            }
            e.Handled = true;
        }

        private void Wheel_MouseMove(object sender, MouseEventArgs e)
        {
            if (!ReferenceEquals(sender, draggingWheel) || e.LeftButton != MouseButtonState.Pressed) return;
            ListBox wheel = (ListBox)sender;
            double dy = e.GetPosition(wheel).Y - wheelDragOrigin.Y;
            // Dragging down 45px gives 1.5, which rounds to 2 and lowers the index by 2, so the
            // list follows the pointer; dragging up raises the index.
            SelectWheelIndex(wheel, wheelDragIndex - (int)Math.Round(dy / 30.0, MidpointRounding.AwayFromZero));
            e.Handled = true;
        }

        private void Wheel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Ignores releases on any wheel other than the one that started the drag.
            if (!ReferenceEquals(sender, draggingWheel)) return;
            draggingWheel.ReleaseMouseCapture();
            draggingWheel = null;
            e.Handled = true;
        }

        private void Wheel_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Clears the drag when capture is lost without a mouse-up, so later moves over the
            // wheel do nothing.
            if (ReferenceEquals(sender, draggingWheel)) draggingWheel = null;
        }

        private void SetPickedTime_Click(object sender, RoutedEventArgs e)
        {
            int picked = PickerHours * 60 + PickerMinutes;
            // Keeps the upper bound at least MinimumMinutes so that Clamp's minimum never exceeds
            // its maximum. With the default MaxMinutes of 2000, a pick of 40h0m (2400) becomes
            // 2000 and 20h0m (1200) is kept.
            int cap = Math.Max(MinimumMinutes, MaxMinutes);
            CurrentMinutes = Math.Clamp(picked, MinimumMinutes, cap);
            CloseTimePicker();
        }

        private void CancelPicker_Click(object sender, RoutedEventArgs e)
        {
            CloseTimePicker();
        }

        private void ValueCard_Click(object sender, RoutedEventArgs e)
        {
            OpenTimePicker();
        }

        // Enter closes the open picker instead of closing the whole dialog.
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // While the picker is open, Enter only closes it and drops the wheel values; otherwise
            // the key goes to the base handling.
            if (e.Key == Key.Enter && IsTimePickerOpen)
            {
                CloseTimePicker();
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // This is the only place the result is published.
            SelectedMinutes = CurrentMinutes;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // SelectedMinutes is left unchanged.
            DialogResult = false;
            Close();
        }

        // ── INotifyPropertyChanged ───────────────────────────────────────────
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Every caller here passes nameof explicitly; CallerMemberName fills in the calling
            // member's name only when the argument is omitted.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
