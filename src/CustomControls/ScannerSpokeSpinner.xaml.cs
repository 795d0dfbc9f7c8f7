using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;

namespace ZenbeTro.CustomControls
{
    /// <summary>
    /// ScannerSpokeSpinner - A spinner with rotating spokes around a centre icon.
    /// Features 12 rounded bars with graded opacity arranged in a circle around the centre icon.
    /// </summary>
    public partial class ScannerSpokeSpinner : UserControl
    {
        // 150px container with 75px centre (geometric centre maintained at 75,75)
        private const double Size = 150;
        /// <summary>
        /// Each spoke is rotated i * 30 degrees, so twelve spokes fill the full 360; changing the
        /// count also requires changing that step.
        /// </summary>
        private const int SpokeCount = 12;

        // Spoke dimensions
        private const double SpokeWidth = 12;                  // Thickness of each bar
        private const double SpokeLength = 42.00000000000001;  // Length of each bar
        private const double SpokeOffset = 52.5;               // Distance from centre to the outer edge of each bar
        private const double Centre = Size / 2;                // 75
        /// <summary>
        /// Subtracting half of SpokeWidth (6) centres the bar horizontally on x = 75.
        /// </summary>
        private const double SpokeLeft = Centre - 6;           // Spoke rectangle Canvas.Left (X position)
        /// <summary>
        /// Works out to 75 - 52.5 - 21 = 1.5, so the bar runs from y 1.5 to 43.5 and stays inside
        /// the 150px box.
        /// </summary>
        private const double SpokeTop = Centre - SpokeOffset - SpokeLength / 2; // Spoke rectangle Canvas.Top (Y position)
        // Pivot at the control centre, expressed in the spoke's local coords
        private const double SpokePivotX = SpokeWidth / 2;
        /// <summary>
        /// 75 - 1.5 = 73.5, the distance from the bar's top to the control centre, so each rotation
        /// pivots about 75,75 rather than the bar itself.
        /// </summary>
        private const double SpokePivotY = Centre - SpokeTop;

        private readonly Storyboard _spinAnimation;
        private readonly LinearGradientBrush _spokeBrush;
        private readonly DropShadowEffect _spokeShadow;

        // =====================================================
        // COLOR PROPERTIES
        // =====================================================

        /// <summary>
        /// Primary color for the top stop of the gradient and the shadow. Defaults to Cyan (#00FFFF).
        /// </summary>
        public static readonly DependencyProperty PrimaryColorProperty =
            DependencyProperty.Register(
                nameof(PrimaryColor),
                typeof(Color),
                typeof(ScannerSpokeSpinner),
                new PropertyMetadata(Colors.Cyan, OnColorChanged));

        public Color PrimaryColor
        {
            get => (Color)GetValue(PrimaryColorProperty);
            set => SetValue(PrimaryColorProperty, value);
        }

        /// <summary>
        /// Secondary color for the bottom gradient stop. Defaults to Teal (#008080).
        /// </summary>
        public static readonly DependencyProperty SecondaryColorProperty =
            DependencyProperty.Register(
                nameof(SecondaryColor),
                typeof(Color),
                typeof(ScannerSpokeSpinner),
                new PropertyMetadata(Colors.Teal, OnColorChanged));

        public Color SecondaryColor
        {
            get => (Color)GetValue(SecondaryColorProperty);
            set => SetValue(SecondaryColorProperty, value);
        }

        // =====================================================
        // ANIMATION PROPERTY
        // =====================================================

        /// <summary>
        /// When set to true, starts the continuous spin animation.
        /// Default false. Can be bound to a ViewModel.
        /// </summary>
        public static readonly DependencyProperty IsSpinningProperty =
            DependencyProperty.Register(
                nameof(IsSpinning),
                typeof(bool),
                typeof(ScannerSpokeSpinner),
                new PropertyMetadata(false, OnIsSpinningChanged));

        public bool IsSpinning
        {
            get => (bool)GetValue(IsSpinningProperty);
            set => SetValue(IsSpinningProperty, value);
        }

        // =====================================================
        // CONSTRUCTOR
        // =====================================================

        public ScannerSpokeSpinner()
        {
            InitializeComponent();

            // Load animation from resources
            _spinAnimation = (Storyboard)Resources["SpokeSpinAnimation"];

            // Create gradient brush for spokes
            _spokeBrush = new LinearGradientBrush
            {
                StartPoint = new Point(0.5, 0),
                EndPoint = new Point(0.5, 1)
            };
            // Stop 0 is the primary colour and stop 1 the secondary; UpdateColors depends on this
            // index order.
            _spokeBrush.GradientStops.Add(new GradientStop(PrimaryColor, 0.0));
            _spokeBrush.GradientStops.Add(new GradientStop(SecondaryColor, 1.0));

            // Create drop shadow effect for spokes
            _spokeShadow = new DropShadowEffect
            {
                Color = PrimaryColor,
                ShadowDepth = 1.5,
                BlurRadius = 3,
                Opacity = 0.12,
                Direction = 90
            };

            // Apply shadow to spoke canvas
            SpokeCanvas.Effect = _spokeShadow;

            // Build spokes in code-behind
            BuildSpokes();

            // Handle lifecycle
            Loaded += OnLoaded;
            // Stopping on unload keeps the storyboard from running against a control that is no
            // longer in the tree; OnLoaded restarts it when IsSpinning is still true.
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Build spokes programmatically (identical positioning)
        /// </summary>
        private void BuildSpokes()
        {
            // Opacity rises from 0.25 for the first spoke to 1.0 for the last (i = 11), giving the
            // graded tail; SpokeCount must stay above 1 or the divisor becomes zero.
            for (int i = 0; i < SpokeCount; i++)
            {
                // All spokes share one brush, so a single UpdateColors call recolours every bar at
                // once.
                var spoke = new System.Windows.Shapes.Rectangle
                {
                    Width = SpokeWidth,
                    Height = SpokeLength,
                    Fill = _spokeBrush,
                    Opacity = 0.25 + ((0.75 * i) / (SpokeCount - 1)),
                    RadiusX = 6,
                    RadiusY = 6,
                    // Rotation around the control centre
                    RenderTransform = new RotateTransform(i * 30, SpokePivotX, SpokePivotY)
                };

                // Spoke positioned at fixed place - rotation handles the circular layout
                Canvas.SetLeft(spoke, SpokeLeft);
                Canvas.SetTop(spoke, SpokeTop);

                SpokeCanvas.Children.Add(spoke);
            }
        }

        // =====================================================
        // LIFECYCLE
        // =====================================================

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // IsSpinning can be set before the control is loaded; this catches that case once it
            // enters the tree.
            if (IsSpinning)
            {
                StartAnimation();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            StopAnimation();
        }

        private static void OnColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ScannerSpokeSpinner)?.UpdateColors();
        }

        private static void OnIsSpinningChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ScannerSpokeSpinner spinner)
            {
                if ((bool)e.NewValue)
                {
                    spinner.StartAnimation();
                }
                else
                {
                    spinner.StopAnimation();
                }
            }
        }

        /// <summary>
        /// Update colors dynamically at runtime
        /// </summary>
        private void UpdateColors()
        {
            // Colour callbacks can fire while the constructor is still running, before the brush
            // exists.
            if (_spokeBrush == null) return;
            _spokeBrush.GradientStops[0].Color = PrimaryColor;
            _spokeBrush.GradientStops[1].Color = SecondaryColor;
            _spokeShadow.Color = PrimaryColor;
        }

        /// <summary>
        /// Start the spin animation
        /// </summary>
        private void StartAnimation()
        {
            // isControllable must be true, otherwise the later Stop(this) has no effect on this
            // storyboard.
            _spinAnimation?.Begin(this, isControllable: true);
        }

        /// <summary>
        /// Stop the spin animation and return to idle position
        /// </summary>
        private void StopAnimation()
        {
            // Stop clears the animated value, so the spokes return to their unrotated layout
            // instead of freezing mid-turn.
            _spinAnimation?.Stop(this);
        }
    }
}
