/*
 * A horizontal slider control that positions its inner slider's thumb by hand, setting the thumb's
 * left margin. A value can come from a thumb drag, a mouse-wheel step or a call to SetValue. Drags
 * and wheel steps raise ValueChanged with stillChanging true while the gesture is under way. A
 * settled value is reported with false, either when the drag completes or when a 400 ms timer
 * expires after the last wheel notch. During a drag only the inner slider changes, and
 * DragCompleted copies its value into Value. The initialized flag stops an early SetValue call
 * from being overwritten by the Minimum reset in Loaded.
 */
using ZenbeTro.Extensions;
using System.ComponentModel;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Thumb = System.Windows.Controls.Primitives.Thumb;

namespace ZenbeTro.CustomControls
{
    /// <summary>
    /// Interaction logic for ColoredSliderControl.xaml
    /// </summary>
    public partial class ColoredSliderControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Debounce timer for wheel scrolling. Each notch restarts it, so Elapsed fires only after
        /// 400 ms pass with no further notch.
        /// </summary>
        private System.Timers.Timer scrolledTimer = new(400);
        /// <summary>
        /// Set by SetValue, so that a value assigned before Loaded is not replaced by the Minimum
        /// reset in the Loaded handler.
        /// </summary>
        private bool initialized = false;


        #region Properties
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(ColoredSliderControl), new PropertyMetadata(0.0));
        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(ColoredSliderControl), new PropertyMetadata(100.0));
        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public static readonly DependencyProperty SelectedRangeColorProperty = DependencyProperty.Register(nameof(SelectedRangeColor), typeof(Brush), typeof(ColoredSliderControl), new PropertyMetadata(Brushes.Red));
        public Brush SelectedRangeColor
        {
            get => (Brush)GetValue(SelectedRangeColorProperty);
            set => SetValue(SelectedRangeColorProperty, value);
        }

        public static readonly DependencyProperty ThumbSizeProperty = DependencyProperty.Register(nameof(ThumbSize), typeof(double), typeof(ColoredSliderControl), new PropertyMetadata(9.0));
        public double ThumbSize
        {
            get => (double)GetValue(ThumbSizeProperty);
            set => SetValue(ThumbSizeProperty, value);
        }

        /// <summary>
        /// Registered without default metadata, so Value reads 0.0 until Loaded or SetValue assigns
        /// it.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double), typeof(ColoredSliderControl));
        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set
            {
                // Only assignments through this CLR setter raise PropertyChanged. WPF bindings set
                // the dependency property directly and skip this code.
                SetValue(ValueProperty, value);
                NotifyPropertyChanged();
            }
        }

        #endregion End Properties

        #region Events
        /// <summary>
        /// stillChanging is true for intermediate drag and wheel updates, and false for a settled
        /// value: drag end, wheel timer expiry or the initial load.
        /// </summary>
        public delegate void ValueChangedHandler(double value, bool stillChanging);
        public event ValueChangedHandler? ValueChanged;
        public event PropertyChangedEventHandler? PropertyChanged;

        #endregion End Events

        #region Constructor
        public ColoredSliderControl()
        {
            InitializeComponent();
            // Makes the XAML bindings resolve against this control's own properties.
            DataContext = this;
            Loaded += ColoredSliderControl_Loaded;
            Unloaded += ColoredSliderControl_Unloaded;
        }

        #endregion End Constructor

        #region Private
        /// <summary>
        /// Keeps Value and the inner slider in step, then moves the thumb to match. It raises no
        /// ValueChanged itself. If the template has no thumb yet, only the values change.
        /// </summary>
        public void SetValue(double value)
        {
            initialized = true;
            Value = value;
            SliderComponent.Value = value;
            Thumb? thumbComponent = GetThumb();
            if (thumbComponent != null) MoveThumb(thumbComponent, ComputeThumbNewPosition(thumbComponent));
        }

        private void ColoredSliderControl_Loaded(object? sender, RoutedEventArgs e)
        {
            // A value set earlier through SetValue wins over the default of Minimum.
            if (initialized) return;

            scrolledTimer.Elapsed += ScrolledTimer_Elapsed;

            SliderComponent.Value = Minimum;
            Value = SliderComponent.Value;

            // Reports the starting value, Minimum, as settled.
            ValueChanged?.Invoke(Value, false);
        }

        private void ColoredSliderControl_Unloaded(object? sender, RoutedEventArgs e)
        {
            // The handler removes itself along with Loaded, so loading the control again later
            // does not rerun the initialization.
            Loaded -= ColoredSliderControl_Loaded;
            Unloaded -= ColoredSliderControl_Unloaded;
            scrolledTimer.Elapsed -= ScrolledTimer_Elapsed;
        }

        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (sender is not Thumb thumb || thumb.TemplatedParent is not Slider slider) return;

            // Converts the pixel drag into value units. With a width of 200 and a range of 0–100,
            // a 10 px drag adds 5. The result is then clamped to the slider's bounds.
            double newValue = slider.Value + (e.HorizontalChange / slider.ActualWidth) * (slider.Maximum - slider.Minimum);
            if (newValue < slider.Minimum) newValue = slider.Minimum;
            else if (newValue > slider.Maximum) newValue = slider.Maximum;

            // Value is left alone during the drag. It catches up in SliderComponent_DragCompleted.
            slider.Value = newValue;

            double position = ComputeThumbNewPosition(thumb);
            MoveThumb(thumb, position);

            ValueChanged?.Invoke(newValue, true);
        }

        private void SliderComponent_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // Copies the inner slider's final position into Value, which raises PropertyChanged,
            // and reports it as settled.
            double newValue = SliderComponent.Value;
            Value = newValue;
            ValueChanged?.Invoke(newValue, false);
        }

        private void MoveThumb(Thumb thumb, double position)
        {
            // A left margin alone positions the thumb along the track.
            Dispatcher.SafeInvoke(() => thumb.Margin = new Thickness(position, 0, 0, 0));
        }


        private Thumb? GetThumb()
        {
            if (SliderComponent == null) return null;
            // Finds the thumb by its template name. The result is null if that name is missing or
            // the element is not a Thumb.
            return SliderComponent.Template.FindName("ThumbComponent", SliderComponent) as Thumb;
        }

        private double ComputeThumbNewPosition(Thumb thumb)
        {
            // The thumb's left edge can range from 0 to track width minus thumb width, so it stays
            // inside the track. Example: track 200, thumb 10, range 0–100, value 25 gives 0.25 ×
            // 190 = 47.5.
            double maxMargin = SliderComponent.ActualWidth - thumb.ActualWidth;
            return ((SliderComponent.Value - SliderComponent.Minimum) / (SliderComponent.Maximum - SliderComponent.Minimum)) * maxMargin;
        }

        private void ScrolledTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            // Stopping here makes each restart fire only once.
            scrolledTimer.Stop();
            // Runs on a timer thread, so the notification is marshalled to the UI thread.
            Dispatcher.InvokeAsync(() => ValueChanged?.Invoke(Value, false));
        }

        private void Slider_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel notch moves by exactly 1 regardless of delta size; the checks stop it at
            // the bounds and the step is clamped to them.
            if (e.Delta > 0)
            {
                if (Value >= Maximum) return;
                SetValue(Math.Min(Value + 1, Maximum));
            }
            else
            {
                if (Value <= Minimum) return;
                SetValue(Math.Max(Value - 1, Minimum));
            }

            // Stop and Start restart the 400 ms countdown. Removing and re-adding Elapsed leaves
            // exactly one subscription, even after Unloaded has removed it.
            scrolledTimer.Stop();
            scrolledTimer.Elapsed -= ScrolledTimer_Elapsed;
            scrolledTimer.Elapsed += ScrolledTimer_Elapsed;
            scrolledTimer.Start();
            // Intermediate notification. The settled one follows from ScrolledTimer_Elapsed.
            ValueChanged?.Invoke(Value, true);
        }


        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Width of the filled part of the track. Any span smaller than 1 is treated as 1, which
        /// avoids dividing by zero. Example: value 30, min 0, max 60, width 120 gives 60.
        /// </summary>
        public static double ComputeSelectedWidth(double value, double minimum, double maximum, double sliderWidth)
        {
            return ((value - minimum) / Math.Max(maximum - minimum, 1)) * sliderWidth;
        }

        #endregion End Private
    }
}
