/*
 * Runs a modal dialog for choosing a limit with a slider whose top end is normally MaxValue.
 * Holding the slider at that base maximum for three seconds raises the value to ExtendedMaxValue.
 * Every change to CurrentValue flows through its setter. The setter recomputes the slider range,
 * raises notifications for the bound text, and re-evaluates the hold. Mouse press and capture-loss
 * handlers toggle the held flag. While a hold runs, a DispatcherTimer polls a Stopwatch, redraws
 * the ring and counts down until the hold completes. OK copies CurrentValue into SelectedValue
 * before setting a true DialogResult.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZenbeTro.Services.Layout;

namespace ZenbeTro.Dialogs
{
    /// <summary>
    /// Popup for picking a custom power injector limit. Holding the slider at the base
    /// maximum for a few seconds extends the range up to <see cref="ExtendedMaxValue"/>.
    /// The caller sets <see cref="Message"/> / <see cref="MinValue"/> / <see cref="MaxValue"/>
    /// and reads <see cref="SelectedValue"/> after a positive DialogResult.
    /// </summary>
    public partial class PowerInjectorDialog : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Tick interval for the hold-to-extend ring.
        /// </summary>
        private static readonly TimeSpan HoldInterval = TimeSpan.FromMilliseconds(50);

        /// <summary>Value snap tolerance; within half a 0.01 step.</summary>
        private const double StepTolerance = 0.005;

        /// <summary>Extended scale endpoint shown while the current value exceeds the preset.</summary>
        private const double ExtendedMaxValue = 100.0;

        /// <summary>Seconds the slider must be held at the maximum to reveal the extended range.</summary>
        private const double HoldSeconds = 3.0;

        /// <summary>
        /// Hold-ring circumference in stroke-dash units.
        /// </summary>
        private const double HoldRingCircumferenceInStrokes = 31.415926535897928;
        /// <summary>
        /// Backing value for the slider; only the CurrentValue setter should change it so the range
        /// and hold state stay in step.
        /// </summary>
        private double _currentValue;
        private double _minValue;

        /// <summary>
        /// Created lazily on the first hold and reused afterwards; unhooked and dropped in
        /// OnClosed.
        /// </summary>
        private DispatcherTimer _holdTimer;
        /// <summary>
        /// Non-null exactly while a hold is running; IsHoldIndicatorVisible and UpdateHoldState
        /// both key off this.
        /// </summary>
        private Stopwatch _holdWatch;
        /// <summary>
        /// Fraction of HoldSeconds elapsed, kept between 0 and 1 by HoldTimer_Tick.
        /// </summary>
        private double _holdProgress;
        /// <summary>
        /// Set on a left press on the slider and cleared when the slider loses mouse capture.
        /// </summary>
        private bool _isSliderHeld;

        public double SelectedValue { get; private set; }

        /// <summary>
        /// Called when the user clicks Reset counter.
        /// </summary>
        public Action ResetCounterCallback { get; set; }

        private string _message = "";

        public string Message
        {
            get { return _message; }
            set { _message = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// _maxValue is the caller's base maximum; _sliderMaximum is what the slider actually uses,
        /// either that base or ExtendedMaxValue.
        /// </summary>
        private double _maxValue = 20f;
        private double _sliderMaximum = 20f;

        public PowerInjectorDialog()
        {
            InitializeComponent();
            DialogWindowFit.Attach(this);
            DataContext = this;
        }

        public double CurrentValue
        {
            get { return _currentValue; }
            set
            {
                _currentValue = value;
                // The range is refreshed before notifying so bindings reading SliderMaximum see
                // the new scale. The hold is evaluated last, against the final value.
                RefreshSliderRange();
                OnPropertyChanged();
                OnPropertyChanged(nameof(ValueDisplay));
                UpdateHoldState();
            }
        }

        public double MinValue
        {
            get { return _minValue; }
            set
            {
                _minValue = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(MinValueDisplay));
            }
        }

        public double MaxValue
        {
            get { return _maxValue; }
            set
            {
                _maxValue = value;
                OnPropertyChanged();
                // A new base maximum can switch the slider between base and extended scale, for
                // example when the current value now exceeds it.
                RefreshSliderRange();
            }
        }

        public double SliderMaximum
        {
            get { return _sliderMaximum; }
        }

        public bool IsExtendedRange
        {
            get { return _sliderMaximum > _maxValue; }
        }

        public string ValueDisplay
        {
            get { return $"Limit: {CurrentValue:F2}Wh"; }
        }

        public string MinValueDisplay
        {
            get { return MinValue.ToString("F2"); }
        }

        public string MaxValueDisplay
        {
            get { return SliderMaximum.ToString("F2"); }
        }

        /// <summary>
        /// True while the slider is being held at the base maximum.
        /// </summary>
        public bool IsHoldIndicatorVisible
        {
            get { return _holdWatch != null; }
        }

        /// <summary>
        /// Number shown in the center of the hold ring, counting down while the
        /// maximum is held.
        /// </summary>
        public string HoldCountdown
        {
            get
            {
                // Truncating counts down 3, 2, 1, 0: progress 0 gives "3", progress 0.5 leaves 1.5
                // seconds and shows "1", and progress 0.7 leaves 0.9 and shows "0".
                var remaining = (1.0 - _holdProgress) * HoldSeconds;
                return ((int)remaining).ToString();
            }
        }

        private void RefreshSliderRange()
        {
            // Extends only when the value clearly passes the base maximum. With max 20, a value of
            // 20.004 keeps the maximum at 20, while 20.01 switches it to 100.
            var newMaximum = _currentValue > _maxValue + StepTolerance ? ExtendedMaxValue : _maxValue;
            // Returns early when the maximum is unchanged, so repeated value changes raise no
            // range notifications.
            if (Math.Abs(newMaximum - _sliderMaximum) < 0.000000001)
            {
                return;
            }

            _sliderMaximum = newMaximum;
            OnPropertyChanged(nameof(SliderMaximum));
            OnPropertyChanged(nameof(MaxValueDisplay));
            OnPropertyChanged(nameof(IsExtendedRange));
        }

        private bool IsAtBaseMaximum
        {
            get { return Math.Abs(_currentValue - _maxValue) < StepTolerance; }
        }

        private void UpdateHoldState()
        {
            // A hold needs a loaded window, a pressed slider and a value within 0.005 of the base
            // maximum. Calling this again in the same state does nothing.
            var shouldHold = IsLoaded && _isSliderHeld && IsAtBaseMaximum;
            if (shouldHold && _holdWatch == null)
            {
                BeginHold();
            }
            else if (!shouldHold && _holdWatch != null)
            {
                CancelHold();
            }
        }

        private void BeginHold()
        {
            // A fresh Stopwatch per hold makes progress restart from zero after any cancel.
            _holdWatch = Stopwatch.StartNew();
            if (_holdTimer == null)
            {
                _holdTimer = CreateHoldTimer();
            }

            _holdTimer.Start();
            SetHoldProgress(0);
            OnPropertyChanged(nameof(IsHoldIndicatorVisible));
        }

        private void CancelHold()
        {
            _holdTimer?.Stop();
            _holdWatch?.Stop();
            _holdWatch = null;
            SetHoldProgress(0);
            OnPropertyChanged(nameof(IsHoldIndicatorVisible));
        }

        private DispatcherTimer CreateHoldTimer()
        {
            var timer = new DispatcherTimer { Interval = HoldInterval };
            timer.Tick += HoldTimer_Tick;
            return timer;
        }

        private void HoldTimer_Tick(object sender, EventArgs e)
        {
            if (_holdWatch == null)
            {
                _holdTimer?.Stop();
                return;
            }

            // Progress is elapsed time over HoldSeconds, capped at 1; for example, 1.5 s held
            // gives 0.5.
            var progress = Math.Min(1.0, _holdWatch.Elapsed.TotalSeconds / HoldSeconds);
            SetHoldProgress(progress);
            if (progress >= 1.0)
            {
                CompleteHold();
            }
        }

        private void CompleteHold()
        {
            // The hold is cancelled first so _holdWatch is null before the CurrentValue setter
            // runs UpdateHoldState. Setting the value to 100 then switches the slider to the
            // extended scale.
            CancelHold();
            CurrentValue = ExtendedMaxValue;
        }

        private void SetHoldProgress(double progress)
        {
            _holdProgress = progress;
            OnPropertyChanged(nameof(HoldCountdown));
            if (HoldRing != null)
            {
                // The dash is the filled share of the ring and the gap is longer than the whole
                // circumference, so only one arc is drawn; progress 0.5 draws half the ring.
                HoldRing.StrokeDashArray = new DoubleCollection
                {
                    progress * HoldRingCircumferenceInStrokes,
                    HoldRingCircumferenceInStrokes + 1
                };
            }
        }

        private void ValueSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isSliderHeld = true;
            UpdateHoldState();
        }

        private void ValueSlider_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Losing capture ends the held state and cancels a running hold, so releasing before
            // three seconds extends nothing.
            _isSliderHeld = false;
            UpdateHoldState();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Stops a running hold so no tick fires while the window closes.
            CancelHold();
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            CancelHold();
            if (_holdTimer != null)
            {
                // Detaching the handler and dropping the timer ends the timer's reference to this
                // window.
                _holdTimer.Tick -= HoldTimer_Tick;
                _holdTimer = null;
            }

            base.OnClosed(e);
        }

        private void ValueSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            CurrentValue = e.NewValue;  // CurrentValue setter already UpdateHoldState-s so the hold starts/cancels from there
        }

        private void ResetCounterButton_Click(object sender, RoutedEventArgs e)
        {
            ResetCounterCallback?.Invoke();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedValue = CurrentValue;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // SelectedValue is left as it was, so callers should check DialogResult before reading
            // it.
            DialogResult = false;
            Close();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
