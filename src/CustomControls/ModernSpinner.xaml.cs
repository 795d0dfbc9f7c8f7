/*
 * Runs a storyboard spin animation and repaints the spinner path's stroke from two colours.
 * IsSpinning starts or stops the storyboard taken from the control's resources. Unloaded stops it,
 * and Loaded starts it again while IsSpinning is still true. A change to either colour rebuilds
 * the stroke gradient and retints the drop-shadow glow if the path carries one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace ZenbeTro.CustomControls
{
    public partial class ModernSpinner : UserControl
    {
        /// <summary>
        /// Looked up once in the constructor. It stays null if the resources have no SpinAnimation
        /// entry, and StartAnimation and StopAnimation then do nothing.
        /// </summary>
        private Storyboard _spinAnimation;

        public static readonly DependencyProperty PrimaryColorProperty =
            DependencyProperty.Register("PrimaryColor", typeof(Color), typeof(ModernSpinner),
                new PropertyMetadata(Colors.Cyan, OnColorChanged));

        public static readonly DependencyProperty SecondaryColorProperty =
            DependencyProperty.Register("SecondaryColor", typeof(Color), typeof(ModernSpinner),
                new PropertyMetadata(Colors.Teal, OnColorChanged));

        public static readonly DependencyProperty IsSpinningProperty =
            DependencyProperty.Register("IsSpinning", typeof(bool), typeof(ModernSpinner),
                new PropertyMetadata(false, OnIsSpinningChanged));

        public Color PrimaryColor
        {
            get => (Color)GetValue(PrimaryColorProperty);
            set => SetValue(PrimaryColorProperty, value);
        }

        public Color SecondaryColor
        {
            get => (Color)GetValue(SecondaryColorProperty);
            set => SetValue(SecondaryColorProperty, value);
        }

        public bool IsSpinning
        {
            get => (bool)GetValue(IsSpinningProperty);
            set => SetValue(IsSpinningProperty, value);
        }

        public ModernSpinner()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because the control's resources are only populated
            // once the XAML has loaded.
            _spinAnimation = (Storyboard)Resources["SpinAnimation"];

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unloading stopped the storyboard, so a control shown again resumes only if
            // IsSpinning is still set.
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
            if (d is ModernSpinner spinner)
            {
                spinner.UpdateGradient();
            }
        }

        private static void OnIsSpinningChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ModernSpinner spinner)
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

        private void UpdateGradient()
        {
            var gradientBrush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1)
            };

            // Primary sits at both ends and Secondary at the midpoint, running from top-left to
            // bottom-right. With the defaults the stroke goes Cyan, Teal, Cyan across the
            // diagonal.
            gradientBrush.GradientStops.Add(new GradientStop(PrimaryColor, 0.0));
            gradientBrush.GradientStops.Add(new GradientStop(SecondaryColor, 0.5));
            gradientBrush.GradientStops.Add(new GradientStop(PrimaryColor, 1.0));

            // Lets a colour callback that runs before the named path exists return without
            // touching it.
            if (SpinnerPath != null)
            {
                SpinnerPath.Stroke = gradientBrush;

                // Update glow color
                if (SpinnerPath.Effect is DropShadowEffect glow)
                {
                    // The glow takes only the primary colour, so the glow and the ends of the
                    // stroke always match.
                    glow.Color = PrimaryColor;
                }
            }
        }

        private void StartAnimation()
        {
            _spinAnimation?.Begin();
        }

        private void StopAnimation()
        {
            _spinAnimation?.Stop();
        }

        /// <summary>
        /// Replaces whatever InnerContent currently holds, and passing null empties it.
        /// </summary>
        public void SetInnerContent(UIElement content)
        {
            InnerContent.Content = content;
        }
    }
}
