/*
 * Lays out a page header band whose top inset, minimum height, icon size and font sizes switch
 * between a regular and a compact set of metrics. Layout-affecting property changes, each Loaded
 * event, a Bluetooth-banner property change and the viewport watcher's callback all lead into
 * ApplyLayout. ApplyLayout picks compact mode, resolves NaN metrics to defaults, writes margins
 * and heights, applies typography and then raises LayoutChanged. Title, subtitle, back-button and
 * icon properties update their named elements directly in their own change callbacks. Action
 * buttons are added or cleared through two public methods.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZenbeTro.Services.Layout;

namespace ZenbeTro.CustomControls
{
    /// <summary>
    /// Reusable page header with title, subtitle, back button, icon and action buttons.
    /// A compact layout is used under the Bluetooth banner or in a landscape host.
    /// </summary>
    public partial class PageHeader : UserControl
    {
        /// <summary>
        /// Default for TopInset. Together with BandBodyHeight it gives the default band height of
        /// 40 + 85 = 125.
        /// </summary>
        public const double DefaultTopInset = 40;
        /// <summary>
        /// Added to TopInset for the band height in the non-compact layout when BandMinHeight is
        /// NaN.
        /// </summary>
        private const double BandBodyHeight = 85;

        /// <summary>
        /// Created with ApplyLayout as its callback, attached on Loaded and detached on Unloaded.
        /// </summary>
        private readonly ShellViewportWatcher _shellWatcher;

        /// <summary>
        /// Frozen, so the single static brush can serve as every header's default without being
        /// changed through any one of them.
        /// </summary>
        private static readonly Brush DefaultIconBrush = CreateFrozenBrush(10, 132, 255);

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(PageHeader),
                new PropertyMetadata("Page Title", OnTitleChanged));

        public static readonly DependencyProperty SubtitleProperty =
            DependencyProperty.Register("Subtitle", typeof(string), typeof(PageHeader),
                new PropertyMetadata(string.Empty, OnSubtitleChanged));

        public static readonly DependencyProperty ShowBackButtonProperty =
            DependencyProperty.Register("ShowBackButton", typeof(bool), typeof(PageHeader),
                new PropertyMetadata(false, OnShowBackButtonChanged));

        public static readonly DependencyProperty BackButtonCommandProperty =
            DependencyProperty.Register("BackButtonCommand", typeof(Action), typeof(PageHeader), new PropertyMetadata(null));

        public static readonly DependencyProperty IconDataProperty =
            DependencyProperty.Register("IconData", typeof(string), typeof(PageHeader),
                new PropertyMetadata(string.Empty, OnIconDataChanged));

        public static readonly DependencyProperty IconBrushProperty =
            DependencyProperty.Register("IconBrush", typeof(Brush), typeof(PageHeader), new PropertyMetadata(DefaultIconBrush));

        /// <summary>
        /// A value that fails IsValidTopInset (NaN, an infinity or a negative) makes SetValue throw
        /// an ArgumentException, so it never reaches ApplyLayout.
        /// </summary>
        public static readonly DependencyProperty TopInsetProperty =
            DependencyProperty.Register("TopInset", typeof(double), typeof(PageHeader),
                new PropertyMetadata(DefaultTopInset, OnTopInsetChanged), IsValidTopInset);

        /// <summary>
        /// Unlike TopInset, this accepts NaN as well as finite non-negative values.
        /// </summary>
        public static readonly DependencyProperty BandMinHeightProperty =
            DependencyProperty.Register("BandMinHeight", typeof(double), typeof(PageHeader),
                new PropertyMetadata(double.NaN, OnBandMinHeightChanged), IsValidBandMinHeight);

        public static readonly DependencyProperty CompactLandscapeProperty =
            DependencyProperty.Register("CompactLandscape", typeof(bool), typeof(PageHeader),
                new PropertyMetadata(false, OnCompactLandscapeChanged));

        /// <summary>
        /// The three Compact metrics default to NaN, which OrDefault replaces with
        /// HeaderLayoutRules values. An explicit finite non-negative value overrides them in the
        /// compact layout only.
        /// </summary>
        public static readonly DependencyProperty CompactTopInsetProperty =
            DependencyProperty.Register("CompactTopInset", typeof(double), typeof(PageHeader),
                new PropertyMetadata(double.NaN, OnCompactMetricChanged), IsValidOptionalMetric);

        public static readonly DependencyProperty CompactBandMinHeightProperty =
            DependencyProperty.Register("CompactBandMinHeight", typeof(double), typeof(PageHeader),
                new PropertyMetadata(double.NaN, OnCompactMetricChanged), IsValidOptionalMetric);

        public static readonly DependencyProperty CompactSubtitleTopMarginProperty =
            DependencyProperty.Register("CompactSubtitleTopMargin", typeof(double), typeof(PageHeader),
                new PropertyMetadata(double.NaN, OnCompactMetricChanged), IsValidOptionalMetric);

        /// <summary>
        /// Vertical inset applied above the header content.
        /// </summary>
        public double TopInset
        {
            get => (double)GetValue(TopInsetProperty);
            set => SetValue(TopInsetProperty, value);
        }

        // NaN means "not explicitly configured": the band then uses TopInset + band body height.
        public double BandMinHeight
        {
            get => (double)GetValue(BandMinHeightProperty);
            set => SetValue(BandMinHeightProperty, value);
        }

        private static bool IsValidTopInset(object value)
        {
            if (!(value is double candidate))
            {
                return false;
            }
            return !double.IsNaN(candidate) && !double.IsInfinity(candidate) && candidate >= 0;
        }

        private static bool IsValidBandMinHeight(object value)
        {
            if (!(value is double candidate))
            {
                return false;
            }
            return double.IsNaN(candidate) || (!double.IsInfinity(candidate) && candidate >= 0);
        }

        /// <summary>
        /// Each layout callback recomputes the whole layout rather than just the changed value. The
        /// as-cast makes the callback do nothing for any other owner.
        /// </summary>
        private static void OnTopInsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PageHeader)?.ApplyLayout();
        }

        private static void OnBandMinHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PageHeader)?.ApplyLayout();
        }

        private static void OnCompactLandscapeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PageHeader)?.ApplyLayout();
        }

        private static void OnCompactMetricChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PageHeader)?.ApplyLayout();
        }

        private static bool IsValidOptionalMetric(object value)
        {
            if (!(value is double candidate))
            {
                return false;
            }
            return double.IsNaN(candidate) || (!double.IsInfinity(candidate) && candidate >= 0);
        }

        /// <summary>
        /// Band height last written by ApplyLayout. It stays at zero until a layout pass has run
        /// with its named parts present.
        /// </summary>
        public double EffectiveBandHeight { get; private set; }

        public double CompactTopInset
        {
            get => (double)GetValue(CompactTopInsetProperty);
            set => SetValue(CompactTopInsetProperty, value);
        }

        public double CompactBandMinHeight
        {
            get => (double)GetValue(CompactBandMinHeightProperty);
            set => SetValue(CompactBandMinHeightProperty, value);
        }

        public double CompactSubtitleTopMargin
        {
            get => (double)GetValue(CompactSubtitleTopMarginProperty);
            set => SetValue(CompactSubtitleTopMarginProperty, value);
        }

        public bool CompactLandscape
        {
            get => (bool)GetValue(CompactLandscapeProperty);
            set => SetValue(CompactLandscapeProperty, value);
        }

        /// <summary>
        /// Written on each ApplyLayout pass that gets past the null check.
        /// </summary>
        public bool IsCompact { get; private set; }

        public PageHeader()
        {
            // Created before InitializeComponent. Any callback that runs before HeaderContent and
            // HeaderBand exist reaches ApplyLayout, which then returns early.
            _shellWatcher = new ShellViewportWatcher(ApplyLayout);
            InitializeComponent();
            Loaded += OnHeaderLoaded;
            Unloaded += OnHeaderUnloaded;
        }

        private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PageHeader header && header.PageTitle != null)
            {
                // A null title shows the same "Page Title" text as the default.
                header.PageTitle.Text = e.NewValue?.ToString() ?? "Page Title";
            }
        }

        private static void OnSubtitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PageHeader header && header.PageSubtitle != null)
            {
                var text = e.NewValue?.ToString();
                // Null or empty collapses the subtitle. The previous text stays in the TextBlock
                // but is hidden.
                if (!string.IsNullOrEmpty(text))
                {
                    header.PageSubtitle.Text = text;
                    header.PageSubtitle.Visibility = Visibility.Visible;
                }
                else
                {
                    header.PageSubtitle.Visibility = Visibility.Collapsed;
                }
            }
        }

        private static void OnShowBackButtonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PageHeader header && header.BackButton != null)
            {
                header.BackButton.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private static void OnIconDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PageHeader header || header.PageIcon == null)
            {
                return;
            }

            var data = e.NewValue as string;
            // Null, empty or whitespace-only markup hides the icon without parsing.
            if (string.IsNullOrWhiteSpace(data))
            {
                header.PageIcon.Data = null;
                header.PageIcon.Visibility = Visibility.Collapsed;
                return;
            }

            try
            {
                // Geometry.Parse throws FormatException on malformed path markup. That case is
                // handled below like an empty string instead of propagating.
                header.PageIcon.Data = Geometry.Parse(data);
                header.PageIcon.Visibility = Visibility.Visible;
            }
            catch (FormatException)
            {
                header.PageIcon.Data = null;
                header.PageIcon.Visibility = Visibility.Collapsed;
            }
        }

        private void OnHeaderLoaded(object sender, RoutedEventArgs e)
        {
            _shellWatcher.Attach(this);
            // Layout is recomputed on each load, since banner or viewport state may have changed
            // while the header was unloaded and the watcher detached.
            ApplyLayout();
        }

        private void OnHeaderUnloaded(object sender, RoutedEventArgs e)
        {
            _shellWatcher.Detach();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // Only a change to the Bluetooth-banner property on this element starts a layout pass
            // here. Every other property gets base handling alone.
            if (ReferenceEquals(e.Property, ShellViewport.BluetoothBannerVisibleProperty))
            {
                ApplyLayout();
            }
        }

        private void ApplyLayout()
        {
            // Returns before any state changes, so IsCompact and EffectiveBandHeight keep their
            // previous values and LayoutChanged is not raised.
            if (HeaderContent == null || HeaderBand == null)
            {
                return;
            }

            var hasBluetoothBanner = ShellViewport.HasBluetoothBanner(this);
            // A visible banner forces compact mode whatever CompactLandscape says. Otherwise
            // compact needs both CompactLandscape and a host that ShellViewport can measure as
            // landscape.
            var compact = hasBluetoothBanner || (CompactLandscape && IsHostLandscape());
            IsCompact = compact;

            var topInset = compact ? OrDefault(CompactTopInset, HeaderLayoutRules.LandscapeTopInset) : TopInset;
            // Non-compact trace: TopInset 40 with BandMinHeight NaN gives a band of 40 + 85 = 125,
            // while BandMinHeight 100 gives 100 whatever TopInset is. Compact mode ignores both
            // and uses the Compact values or their HeaderLayoutRules fallbacks.
            var bandMinHeight = compact
                ? OrDefault(CompactBandMinHeight, HeaderLayoutRules.LandscapeBandMinHeight)
                : double.IsNaN(BandMinHeight) ? TopInset + BandBodyHeight : BandMinHeight;
            // A banner always makes compact true, so this adjustment always starts from the
            // compact inset and band height.
            if (hasBluetoothBanner)
            {
                (topInset, bandMinHeight) =
                    HeaderLayoutRules.BelowBluetoothBanner(topInset, bandMinHeight);
            }

            // Thickness is a struct, so the margin is copied, its Top is edited and the copy is
            // written back, leaving the other sides as they were.
            var content = HeaderContent.Margin;
            content.Top = topInset;
            HeaderContent.Margin = content;
            HeaderBand.MinHeight = bandMinHeight;
            EffectiveBandHeight = bandMinHeight;

            // Typography runs before LayoutChanged, so handlers see the final sizes together with
            // the updated IsCompact and EffectiveBandHeight.
            ApplyTypography(compact);
            LayoutChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler LayoutChanged;

        private void ApplyTypography(bool compact)
        {
            if (PageTitle == null || PageIcon == null || PageSubtitle == null)
            {
                return;
            }

            var iconSize = compact ? HeaderLayoutRules.LandscapeIconSize : HeaderLayoutRules.PortraitIconSize;
            PageIcon.Width = iconSize;
            PageIcon.Height = iconSize;
            PageIcon.Margin = new Thickness(0, 0, compact ? HeaderLayoutRules.LandscapeIconGap : HeaderLayoutRules.PortraitIconGap, 0);

            PageTitle.FontSize = compact ? HeaderLayoutRules.LandscapeTitleFontSize : HeaderLayoutRules.PortraitTitleFontSize;
            PageSubtitle.FontSize = compact ? HeaderLayoutRules.LandscapeSubtitleFontSize : HeaderLayoutRules.PortraitSubtitleFontSize;
            // Only the compact subtitle margin can be overridden, through
            // CompactSubtitleTopMargin. The portrait margin comes straight from HeaderLayoutRules.
            PageSubtitle.Margin = new Thickness(0, compact ? OrDefault(CompactSubtitleTopMargin, HeaderLayoutRules.LandscapeSubtitleTopMargin) : HeaderLayoutRules.PortraitSubtitleTopMargin, 0, 0);
        }

        private static double OrDefault(double value, double fallback)
        {
            // NaN is the only value treated as unset, so zero stays a valid explicit metric.
            return double.IsNaN(value) ? fallback : value;
        }

        private bool IsHostLandscape()
        {
            // Returns false when ShellViewport cannot report a size, so an unmeasured host never
            // counts as landscape.
            return ShellViewport.TryLayoutSize(this, out var w, out var h)
                && HeaderLayoutRules.IsLandscape(w, h);
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // A click does nothing when no BackButtonCommand is set.
            BackButtonCommand?.Invoke();
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Subtitle
        {
            get => (string)GetValue(SubtitleProperty);
            set => SetValue(SubtitleProperty, value);
        }

        public bool ShowBackButton
        {
            get => (bool)GetValue(ShowBackButtonProperty);
            set => SetValue(ShowBackButtonProperty, value);
        }

        public Action BackButtonCommand
        {
            get => (Action)GetValue(BackButtonCommandProperty);
            set => SetValue(BackButtonCommandProperty, value);
        }

        public string IconData
        {
            get => (string)GetValue(IconDataProperty);
            set => SetValue(IconDataProperty, value);
        }

        public Brush IconBrush
        {
            get => (Brush)GetValue(IconBrushProperty);
            set => SetValue(IconBrushProperty, value);
        }

        public void AddActionButton(Button button)
        {
            if (ActionButtonsPanel != null && button != null)
            {
                // Overwrites any margin the caller gave the button, leaving 8 units on its left
                // only.
                button.Margin = new Thickness(8, 0, 0, 0);
                ActionButtonsPanel.Children.Add(button);
            }
        }

        public void ClearActionButtons()
        {
            // Removes every child of the panel, not only buttons that came through
            // AddActionButton.
            ActionButtonsPanel?.Children.Clear();
        }

        private static Brush CreateFrozenBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
