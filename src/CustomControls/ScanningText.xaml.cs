/*
 * A WPF control that cycles through a fixed word list, sliding the current word up and out while
 * the next slides in. Setting IsAnimating starts or stops a two-second DispatcherTimer. Each tick
 * stops that timer and begins both storyboards from the XAML resources. A separate 250 ms timer
 * then swaps the word texts mid-slide, resets transforms and opacity, and restarts the word timer.
 * After load, the track width and slide distance are measured from the widest and tallest word.
 * ApplyTransitionTravel writes that distance into both storyboards before every slide.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;

namespace ZenbeTro.CustomControls
{
    /// <summary>
    /// Interaction logic for AnimatedScanningText.xaml
    /// </summary>
    public partial class AnimatedScanningText : UserControl
    {
        /// <summary>
        /// Shown in this order and wrapped with modulo, so the list must stay non-empty. Every
        /// entry is also measured by SetContainerFixedMetrics, so a longer word added here widens
        /// the fixed track automatically.
        /// </summary>
        private readonly string[] _words = { 
            "airwaves", 
            "blue teeth", 
            "multiverse", 
            "rabbit hole", 
            "stars",
            "galaxy"
        };
        
        /// <summary>
        /// Index of the word held in CurrentWord; NextWord always holds the following index modulo
        /// the list length.
        /// </summary>
        private int _currentWordIndex = 0;
        private DispatcherTimer? _wordTimer;
        /// <summary>
        /// Holds only the latest mid-slide timer, since each transition creates a new one, so
        /// StopAnimation can cancel a pending word swap.
        /// </summary>
        private DispatcherTimer? _midTimer;
        
        // Animation storyboards
        private Storyboard? _slideUpCurrent;
        private Storyboard? _slideUpNext;

        // Dependency properties for the UI elements
        public static readonly DependencyProperty CurrentWordProperty =
            DependencyProperty.Register("CurrentWord", typeof(string), typeof(AnimatedScanningText),
                new PropertyMetadata("airwaves..."));

        /// <summary>
        /// These defaults only show until StartAnimation replaces both words with list entries,
        /// which have no trailing dots.
        /// </summary>
        public static readonly DependencyProperty NextWordProperty =
            DependencyProperty.Register("NextWord", typeof(string), typeof(AnimatedScanningText),
                new PropertyMetadata("blue teeth..."));

        public static readonly DependencyProperty TextColorProperty =
            DependencyProperty.Register("TextColor", typeof(Brush), typeof(AnimatedScanningText),
                new PropertyMetadata(new SolidColorBrush(Colors.DarkCyan)));

        /// <summary>
        /// Every change goes through OnIsAnimatingChanged, so setting true restarts the cycle from
        /// the first word and setting false stops it at once.
        /// </summary>
        public static readonly DependencyProperty IsAnimatingProperty =
            DependencyProperty.Register("IsAnimating", typeof(bool), typeof(AnimatedScanningText),
                new PropertyMetadata(false, OnIsAnimatingChanged));

        // Properties that map to the dependency properties
        public string CurrentWord
        {
            get { return (string)GetValue(CurrentWordProperty); }
            set { SetValue(CurrentWordProperty, value); }
        }

        public string NextWord
        {
            get { return (string)GetValue(NextWordProperty); }
            set { SetValue(NextWordProperty, value); }
        }

        public Brush TextColor
        {
            get { return (Brush)GetValue(TextColorProperty); }
            set { SetValue(TextColorProperty, value); }
        }
        /// <summary>
        /// To start the animation, bind this or set it to true. Set to false to end the animation. 
        /// </summary>
        public bool IsAnimating
        {
            get { return (bool)GetValue(IsAnimatingProperty); }
            set { SetValue(IsAnimatingProperty, value); }
        }
        
        /// <summary>
        /// Vertical slide distance in device-independent units, and also the resting offset of the
        /// hidden next word below the current one. It starts at 24 until SetContainerFixedMetrics
        /// raises it to at least the tallest measured line.
        /// </summary>
        private double _transitionTravel = 24;

        public AnimatedScanningText()
        {
            InitializeComponent();
            
            // Get references to the storyboards
            _slideUpCurrent = (Storyboard)Resources["SlideUpCurrent"];
            _slideUpNext = (Storyboard)Resources["SlideUpNext"];
            
            // Initialize timer
            _wordTimer = new DispatcherTimer();
            // How long each word stays still between slides; the mid-slide handler sets the same
            // value again before restarting.
            _wordTimer.Interval = TimeSpan.FromSeconds(2);
            _wordTimer.Tick += OnWordTimerTick;
            
            // Handle loading/unloading
            Loaded += OnLoaded;
            // Stopping on unload keeps both timers from ticking while the control is off the
            // visual tree.
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Measurement is queued at Loaded priority so it runs after layout, whereas the animation
        /// starts at once if IsAnimating was already true before loading.
        /// </summary>
        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // Fixed width is available after layout. Do it before the first show
            Dispatcher.BeginInvoke(
                new Action(SetContainerFixedMetrics),
                DispatcherPriority.Loaded);

            if (IsAnimating)
            {
                StartAnimation();
            }
        }

        private void OnUnloaded(object? sender, RoutedEventArgs e)
        {
            StopAnimation();
        }

        private static void OnIsAnimatingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AnimatedScanningText control)
            {
                if ((bool)e.NewValue)
                {
                    control.StartAnimation();
                }
                else
                {
                    control.StopAnimation();
                }
            }
        }

        private void StartAnimation()
        {
            // Reset to the first word
            _currentWordIndex = 0;
            
            // Set initial words
            CurrentWord = _words[_currentWordIndex];
            // For example, index 5 ("galaxy") gives (5 + 1) % 6 = 0, so the next word wraps to
            // "airwaves".
            NextWord = _words[(_currentWordIndex + 1) % _words.Length];
            
            // Start the timer
            _wordTimer!.Start();
        }

        /// <summary>
        /// Puts the texts back in the resting layout: the current word at Y 0 and fully visible,
        /// the next word hidden one travel distance below. The null checks cover the named elements
        /// not being assigned yet.
        /// </summary>
        private void StopAnimation()
        {
            // Stop the timer
            _wordTimer!.Stop();
            _midTimer?.Stop();
            
            // Stop any active animations
            _slideUpCurrent?.Stop();
            _slideUpNext?.Stop();
            
            // Reset positions
            if (CurrentWordTransform != null && NextWordTransform != null &&
                CurrentWordText != null && NextWordText != null)
            {
                CurrentWordTransform.Y = 0;
                NextWordTransform.Y = _transitionTravel;
                CurrentWordText.Opacity = 1;
                NextWordText.Opacity = 0;
            }
        }

        /// <summary>
        /// Stopping here means no second slide can start while one is running; the mid-slide
        /// handler restarts the timer.
        /// </summary>
        private void OnWordTimerTick(object? sender, EventArgs e)
        {
            _wordTimer!.Stop();
            AnimateWordTransition();
        }

        private void AnimateWordTransition()
        {
            // Refreshes the From and To values before Begin, so a travel distance changed by
            // measurement takes effect on this slide.
            ApplyTransitionTravel();
            // Start the animations
            _slideUpCurrent?.Begin();
            _slideUpNext?.Begin();
            
            // Create a timer to update the words in the middle of the animation
            var midTimer = new DispatcherTimer();
            midTimer.Interval = TimeSpan.FromMilliseconds(250); // Half of the animation duration
            midTimer.Tick += (s, args) =>
            {
                // Stopped on its first tick, so each mid-slide timer fires only once.
                midTimer.Stop();
                
                // Hide both texts during the transition
                if (CurrentWordText != null) CurrentWordText.Opacity = 0;
                if (NextWordText != null) NextWordText.Opacity = 0;
                
                // Update to the next word
                _currentWordIndex = (_currentWordIndex + 1) % _words.Length;
                // Example: advancing from index 5 gives (5 + 1) % 6 = 0, so "airwaves" becomes
                // current again and "blue teeth" becomes next.
                CurrentWord = _words[_currentWordIndex];
                NextWord = _words[(_currentWordIndex + 1) % _words.Length];
                
                // Allow the UI to update before resetting positions
                Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
                
                // Reset animations without the animation playing
                _slideUpCurrent?.Stop();
                // Both storyboards are stopped before the positions are written, because an active
                // or held animation value overrides the local Y values set below.
                _slideUpNext?.Stop();
                
                // Reset positions
                if (CurrentWordTransform != null) CurrentWordTransform.Y = 0;
                if (NextWordTransform != null) NextWordTransform.Y = _transitionTravel;
                if (CurrentWordText != null) CurrentWordText.Opacity = 1;
                if (NextWordText != null) NextWordText.Opacity = 0;
                
                // Restart the timer for the next transition
                _wordTimer!.Interval = TimeSpan.FromSeconds(2); // Next word displays for 2 seconds
                // The next two-second hold is counted from the word swap, not from the start of
                // the slide.
                _wordTimer!.Start();
            };
            _midTimer = midTimer;
            midTimer.Start();
        }
        
        /// <summary>
        /// Update the gradient colors of the control
        /// </summary>
        /// <param name="primary">Gradient start color</param>
        /// <param name="secondary">Gradient end color</param>
        public void SetGradientColors(Color primary, Color secondary)
        {
            // A horizontal gradient from left edge (0,0) to right edge (1,0) in relative
            // coordinates; it replaces whatever brush TextColor held.
            var brush = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 0)
            };
            brush.GradientStops.Add(new GradientStop(primary, 0.0));
            brush.GradientStops.Add(new GradientStop(secondary, 1.0));
            TextColor = brush;
        }

        /// <summary>
        /// Sizes the fixed track and slide distance from the widest word and tallest line at the
        /// current font and DPI so the shorter word never grows the control mid-animation.
        /// </summary>
        private void SetContainerFixedMetrics()
        {
            // Returns without changes if the named elements are not available, leaving the width
            // unset and the travel distance at its current value.
            if (WordsContainer == null || CurrentWordText == null) return;

            // Measuring with the control's current DPI keeps the computed widths consistent with
            // what is rendered on this monitor.
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // Text is measured at SemiBold regardless of the text block's own weight.
            var typeface = new Typeface(
                CurrentWordText.FontFamily,
                CurrentWordText.FontStyle,
                System.Windows.FontWeights.SemiBold,
                CurrentWordText.FontStretch);
            double fontSize = CurrentWordText.FontSize;
            double maxWidth = 0;
            double maxHeight = 0;
            foreach (string word in _words)
            {
                var formatted = new FormattedText(
                    word,
                    System.Globalization.CultureInfo.CurrentUICulture,
                    System.Windows.FlowDirection.LeftToRight,
                    typeface,
                    fontSize,
                    Brushes.Transparent,
                    pixelsPerDip);
                // Trailing whitespace is included so that words such as "blue teeth" are measured
                // at full width.
                maxWidth = Math.Max(maxWidth, formatted.WidthIncludingTrailingWhitespace);
                maxHeight = Math.Max(maxHeight, formatted.Height);
            }

            // Rounded up, plus 2 units of slack; a widest word of 87.3 gives a width of 90.
            WordsContainer.Width = Math.Ceiling(maxWidth) + 2;
            // A tallest line of 18.6 keeps the floor of 24, and a line of 26.2 gives 27.
            _transitionTravel = Math.Max(24, Math.Ceiling(maxHeight));
            WordsContainer.MinHeight = _transitionTravel;
            // Pushes the new distance into the storyboards and moves the waiting next word to the
            // new offset.
            ApplyTransitionTravel();
        }

        /// <summary>
        /// Only the first child of each storyboard is adjusted, and only when it is a
        /// DoubleAnimation. The current word goes from 0 to minus the travel distance and the next
        /// word from the travel distance to 0.
        /// </summary>
        private void ApplyTransitionTravel()
        {
            if (_slideUpCurrent is { Children.Count: > 0 } &&
                _slideUpCurrent.Children[0] is DoubleAnimation currentAnimation)
            {
                currentAnimation.From = 0;
                currentAnimation.To = -_transitionTravel;
            }

            if (_slideUpNext is { Children.Count: > 0 } &&
                _slideUpNext.Children[0] is DoubleAnimation nextAnimation)
            {
                nextAnimation.From = _transitionTravel;
                nextAnimation.To = 0;
            }

            if (NextWordTransform != null)
                NextWordTransform.Y = _transitionTravel;
        }
    }
}
