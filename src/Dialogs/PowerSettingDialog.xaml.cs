/*
 * Modal dialog for picking a numeric value on a slider, with itself as the data context for its
 * bindings. The slider normally tops out at MaxValue. Holding the value at that maximum for three
 * seconds while the window is shown sets it to 50, and any value above MaxValue widens the slider
 * range to 50. A 50 ms timer and a stopwatch drive the countdown and the progress ring, and moving
 * off the maximum or closing the window cancels them. OK copies the value into SelectedValue and
 * returns true; Cancel returns false.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Resources;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media;
using ZenbeTro.Services.Layout;


namespace ZenbeTro.Dialogs
{
    /// <summary>
    /// Interaction logic for PowerSettingDialog.xaml
    /// </summary>
    public partial class PowerSettingDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Distance within which a value counts as sitting on MaxValue; a value more than this
        /// above MaxValue switches the slider to the extended range.
        /// </summary>
        private const double StepTolerance = 0.005;
        private const double ExtendedMaxValue = 50;
        private const double HoldSeconds = 3;
        /// <summary>
        /// 2π·5, about 31.42, used as the ring's full dash length in stroke-thickness units, the
        /// unit StrokeDashArray uses.
        /// </summary>
        private const double HoldRingCircumferenceInStrokes = 2 * Math.PI * 5.0;
        private static readonly TimeSpan HoldInterval = TimeSpan.FromMilliseconds(50);
        private double _currentValue;
        private double _minValue;
        private string _message = "";
        private double _maxValue = 15;
        /// <summary>
        /// Maximum the slider binds to; it is either _maxValue or ExtendedMaxValue.
        /// </summary>
        private double _sliderMaximum = 15;
        private string _valueFormat = "F2";
        private string _valueUnit = "W";

        private DispatcherTimer? _holdTimer;
        private Stopwatch? _holdWatch;
        private double _holdProgress;

        public PowerSettingDialog()
        {
            InitializeComponent();
            DialogWindowFit.Attach(this);
            DataContext = this;
        }

        public double SelectedValue { get; private set; }

        public string Message 
        { 
            get => _message;
            set 
            { 
                _message = value; 
                OnPropertyChanged("Message");
            }
        }
        
        public double CurrentValue 
        { 
            get => _currentValue;
            set 
            { 
                _currentValue = value;
                // Every change recomputes the slider range and then starts or cancels the hold, so
                // slider moves, code and a completed hold all take the same path.
                RefreshSliderRange();
                OnPropertyChanged("CurrentValue");
                OnPropertyChanged("ValueDisplay");
                UpdateHoldState();
            }
        }
        
        public double MinValue 
        { 
            get => _minValue;
            set 
            { 
                _minValue = value; 
                OnPropertyChanged("MinValue");
                OnPropertyChanged("MinValueDisplay");
            }
        }
        
        public double MaxValue 
        { 
            get => _maxValue;
            set 
            { 
                _maxValue = value; 
                OnPropertyChanged("MaxValue");
                // Changing MaxValue re-checks the range against the current value but neither
                // starts nor cancels a hold.
                RefreshSliderRange();
            }
        }

        public double SliderMaximum => _sliderMaximum;

        /// <summary>
        /// True once the slider has switched to the extended maximum.
        /// </summary>
        public bool IsExtendedRange => _sliderMaximum > _maxValue;
        
        public string ValueFormat 
        { 
            get => _valueFormat;
            set 
            { 
                _valueFormat = value; 
                OnPropertyChanged("ValueFormat");
                OnPropertyChanged("ValueDisplay");
                OnPropertyChanged("MinValueDisplay");
                OnPropertyChanged("MaxValueDisplay");
            }
        }
        
        public string ValueUnit 
        { 
            get => _valueUnit;
            set 
            { 
                _valueUnit = value; 
                OnPropertyChanged("ValueUnit");
                OnPropertyChanged("ValueDisplay");
            }
        }

        // Formatted values for display
        public string ValueDisplay => CurrentValue.ToString(ValueFormat) + ValueUnit;
        public string MinValueDisplay => MinValue.ToString(ValueFormat);
        /// <summary>
        /// Shows the slider's actual top, so it reads 50 in the extended range.
        /// </summary>
        public string MaxValueDisplay => SliderMaximum.ToString(ValueFormat);

        public bool IsHoldIndicatorVisible => _holdWatch != null;
        /// <summary>
        /// Whole seconds left, truncated: progress 0 shows 3, 0.2 shows 2, 0.5 shows 1 (1.5
        /// truncated), and 0 is shown for the final second.
        /// </summary>
        public string HoldCountdown => ((int)((1 - _holdProgress) * HoldSeconds)).ToString();

        /// <summary>
        /// With MaxValue 15, a value of 15.004 keeps the maximum at 15, 15.01 switches it to 50,
        /// and returning to 15 or below restores 15. The near-zero comparison avoids raising change
        /// events when the maximum doesn't change.
        /// </summary>
        private void RefreshSliderRange()
        {
            var nextMaximum = _currentValue > _maxValue + StepTolerance
                ? ExtendedMaxValue : _maxValue;
            if (Math.Abs(nextMaximum - _sliderMaximum) < 0.000000001)
                return;

            _sliderMaximum = nextMaximum;
            OnPropertyChanged("SliderMaximum");
            OnPropertyChanged("MaxValueDisplay");
            OnPropertyChanged("IsExtendedRange");
        }

        /// <summary>
        /// For MaxValue 15, true for values strictly between 14.995 and 15.005.
        /// </summary>
        private bool IsAtBaseMaximum =>
            Math.Abs(_currentValue - _maxValue) < StepTolerance;

        private void UpdateHoldState()
        {
            // IsLoaded stops a value set before the window is shown from starting a hold; the hold
            // begins with the first change made while loaded.
            var shouldHold = IsLoaded && IsAtBaseMaximum;
            if (shouldHold && _holdWatch == null)
                BeginHold();
            else if (!shouldHold && _holdWatch != null)
                CancelHold();
        }

        private void BeginHold()
        {
            _holdWatch = Stopwatch.StartNew();
            // The timer is created once and reused for later holds.
            _holdTimer ??= CreateHoldTimer();
            _holdTimer.Start();
            SetHoldProgress(0);
            OnPropertyChanged("IsHoldIndicatorVisible");
        }

        private void CancelHold()
        {
            _holdTimer?.Stop();
            _holdWatch?.Stop();
            _holdWatch = null;
            SetHoldProgress(0);
            OnPropertyChanged("IsHoldIndicatorVisible");
        }

        private DispatcherTimer CreateHoldTimer()
        {
            var timer = new DispatcherTimer { Interval = HoldInterval };
            timer.Tick += HoldTimer_Tick;
            return timer;
        }

        private void HoldTimer_Tick(object? sender, EventArgs e)
        {
            // A tick that arrives after the hold was cancelled only stops the timer.
            if (_holdWatch == null)
            {
                _holdTimer?.Stop();
                return;
            }

            // Progress is elapsed time divided by three seconds and capped at 1, e.g. 1.2 s gives
            // 0.4.
            var progress = Math.Min(1, _holdWatch.Elapsed.TotalSeconds / HoldSeconds);
            SetHoldProgress(progress);
            if (progress >= 1)
                CompleteHold();
        }

        private void CompleteHold()
        {
            // Cancels first so the setter's own hold check starts from a stopped state; setting 50
            // then updates the slider range through the setter.
            CancelHold();
            CurrentValue = ExtendedMaxValue;
        }

        private void SetHoldProgress(double progress)
        {
            _holdProgress = progress;
            OnPropertyChanged("HoldCountdown");
            // The dash covers progress times the circumference and the gap is longer than a full
            // circle, so only the progressed arc is drawn; e.g. 0.5 gives a dash of about 15.71.
            if (HoldRing != null)
                HoldRing.StrokeDashArray = new DoubleCollection
                {
                    progress * HoldRingCircumferenceInStrokes,
                    HoldRingCircumferenceInStrokes + 1,
                };
        }

        private void ValueSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void ValueSlider_LostMouseCapture(object sender, MouseEventArgs e)
        {
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Stops the hold before closing, so no tick changes CurrentValue during shutdown.
            CancelHold();
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            CancelHold();
            // Detaches the handler and drops the timer once the window has closed.
            if (_holdTimer != null)
            {
                _holdTimer.Tick -= HoldTimer_Tick;
                _holdTimer = null;
            }
            base.OnClosed(e);
        }

        private void ValueSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Slider moves go through the same setter as code, so dragging onto or off MaxValue
            // starts or cancels the hold.
            CurrentValue = e.NewValue;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // SelectedValue is set only here; Cancel leaves it unchanged.
            SelectedValue = CurrentValue;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The setters pass property names as strings, so these must match the names the XAML binds
        /// to.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
