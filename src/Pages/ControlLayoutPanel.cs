using ZenbeTro.Services.Layout;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZenbeTro.Pages
{
    /// <summary>
    /// Layout for the Control page. Portrait mode: child 0 (the dock) sits in a
    /// centered column at its natural height, capped at 60% of the window, and
    /// child 1 fills the window below it at full width. Landscape mode is a
    /// vertical split: the dock fills the left pane top-to-bottom and the cards
    /// fill the area to its right.
    /// </summary>
    public class ControlLayoutPanel : Panel
    {
        private const double Gutter = 12;

        /// <summary>
        /// The watcher calls UpdateShellOrientation whenever the shell viewport changes; it is
        /// attached only while the panel is loaded.
        /// </summary>
        private readonly ShellViewportWatcher shellViewport;
        // null until the window-backed viewport reports a usable size; until then
        // the orientation follows the measure constraint.
        private bool? shellLandscape;
        private (double Height, double Width) portraitPanePlacement;

        public static readonly DependencyProperty IsLandscapeProperty =
            DependencyProperty.Register(
                nameof(IsLandscape), typeof(bool), typeof(ControlLayoutPanel),
                new PropertyMetadata(
                    false, (d, e) => ((ControlLayoutPanel)d).OrientationChanged?.Invoke(d, EventArgs.Empty)));

        /// <summary>True while the panel lays out as the landscape split.</summary>
        public bool IsLandscape
        {
            get => (bool)GetValue(IsLandscapeProperty);
            private set => SetValue(IsLandscapeProperty, value);
        }

        /// <summary>Raised when IsLandscape changes.</summary>
        internal event EventHandler OrientationChanged;

        /// <summary>Panel size after the most recent measure pass.</summary>
        internal double LayoutWidth { get; private set; }
        internal double LayoutHeight { get; private set; }

        /// <summary>Full display height after the most recent measure pass.</summary>
        internal double LayoutDisplayHeight { get; private set; }

        /// <summary>True when the most recent measure pass laid out the portrait stack.</summary>
        internal bool PortraitLayoutActive { get; private set; }

        /// <summary>
        /// Static and replaceable so the display height can be supplied from elsewhere; it affects
        /// only the portrait column width.
        /// </summary>
        internal static Func<double> DisplayHeightSource = () => SystemParameters.PrimaryScreenHeight;

        public ControlLayoutPanel()
        {
            shellViewport = new ShellViewportWatcher(UpdateShellOrientation);
            Loaded += (_, _) =>
            {
                shellViewport.Attach(this);
                UpdateShellOrientation();
            };
            Unloaded += (_, _) =>
            {
                shellViewport.Detach();
                // Cleared so that, after a reload, measuring falls back to the constraint until
                // the viewport reports a size again.
                shellLandscape = null;
            };
        }

        /// <summary>Recomputes the orientation from the shell's viewport size and,
        /// when it changes, requests a fresh measure pass.</summary>
        private void UpdateShellOrientation()
        {
            // Without a window, or before the viewport has a usable size, the last known
            // orientation is kept.
            if (Window.GetWindow(this) == null
                || !ShellViewport.TryLayoutSize(this, out var width, out var height))
            {
                return;
            }
            var landscape = LandscapeLayoutRules.IsLandscape(width, height);
            // Measure is invalidated only on an actual change, so size changes within one
            // orientation do not force extra passes here.
            if (shellLandscape == landscape) return;
            shellLandscape = landscape;
            InvalidateMeasure();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // An unbounded or NaN constraint becomes 0, so the panel reports a finite size; inside
            // a ScrollViewer or auto-sized row it can measure as zero.
            var width = Finite(availableSize.Width);
            var height = Finite(availableSize.Height);
            var landscape = shellLandscape ?? LandscapeLayoutRules.IsLandscape(width, height);
            // Setting the property raises OrientationChanged only when the value actually changes.
            IsLandscape = landscape;
            LayoutWidth = width;
            LayoutHeight = height;
            LayoutDisplayHeight = Finite(DisplayHeightSource());
            PortraitLayoutActive = !landscape;

            // With fewer than two children there is no dock/cards split; each child gets the full
            // area.
            if (Children.Count < 2)
            {
                foreach (UIElement child in Children)
                    child.Measure(new Size(width, height));
                return new Size(width, height);
            }

            var portraitPane = Children[0];
            var portraitCards = Children[1];
            if (landscape)
            {
                var paneWidth = ControlLayoutRules.LandscapePaneWidth(width);
                // The gutter is taken off both sides of the pane; ArrangeOverride uses the same
                // width and offsets it by one gutter.
                portraitPane.Measure(new Size(Math.Max(0, paneWidth - 2 * Gutter), height));
                portraitCards.Measure(new Size(
                    ControlLayoutRules.LandscapeCardAreaWidth(width), height));
            }
            else
            {
                var columnWidth = ControlLayoutRules.ColumnWidth(width, height, LayoutDisplayHeight);
                // Unbounded height gives the dock its natural stack height, which is
                // then capped at 60% of the window; the cards fill the remainder.
                portraitPane.Measure(new Size(columnWidth, double.PositiveInfinity));
                // Worked example: a natural height of 700 in an 800-high window is capped to 480,
                // leaving 320 for the cards.
                var paneHeight = PortraitPaneHeight(portraitPane.DesiredSize.Height, height);
                // Measured a second time at the capped height so the dock lays itself out within
                // the space it will receive.
                portraitPane.Measure(new Size(columnWidth, paneHeight));
                // Stored for ArrangeOverride, which reuses these values instead of measuring
                // again.
                portraitPanePlacement = (paneHeight, columnWidth);
                portraitCards.Measure(new Size(width, Math.Max(0, height - paneHeight)));
            }
            return new Size(width, height);
        }

        /// <summary>The dock never exceeds 60% of the window height.</summary>
        private static double PortraitPaneHeight(double naturalHeight, double height) =>
            Math.Min(naturalHeight, height * 0.6);

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (Children.Count < 2)
            {
                foreach (UIElement child in Children)
                    child.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
                return finalSize;
            }

            var portraitPane = Children[0];
            var portraitCards = Children[1];
            if (IsLandscape)
            {
                var paneWidth = ControlLayoutRules.LandscapePaneWidth(finalSize.Width);
                // Pane top-to-bottom on the left, cards on the right.
                var cardsLeft = paneWidth + Gutter;
                portraitPane.Arrange(new Rect(
                    Gutter, 0, Math.Max(0, paneWidth - 2 * Gutter), finalSize.Height));
                portraitCards.Arrange(new Rect(
                    cardsLeft, 0, Math.Max(0, finalSize.Width - cardsLeft), finalSize.Height));
                return finalSize;
            }

            // The dock sits centered at the top at its measured size; the cards
            // fill the rest of the window beneath it.
            var paneHeight = System.Math.Min(portraitPanePlacement.Height, finalSize.Height);
            var columnWidth = System.Math.Min(portraitPanePlacement.Width, finalSize.Width);
            // Worked example: a 400-wide column in a 1000-wide panel starts at x = 300.
            var centeredColumn = (finalSize.Width - columnWidth) / 2;
            portraitPane.Arrange(new Rect(
                centeredColumn, 0, columnWidth, paneHeight));
            portraitCards.Arrange(new Rect(
                0, paneHeight, finalSize.Width, System.Math.Max(0, finalSize.Height - paneHeight)));
            return finalSize;
        }

        /// <summary>
        /// Maps NaN and both infinities to 0; finite values pass through unchanged.
        /// </summary>
        private static double Finite(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value) ? value : 0;
    }
}
