/*
 * Shows a set of shop cards one at a time, with a row of dots marking the current one. Buttons,
 * Left and Right arrow keys and horizontal touch swipes all go through ShowCard, which clamps the
 * index, builds a fresh card tree, and updates the button states and dots. Escape and the two
 * close buttons only raise Dismissed, leaving removal to whoever listens. In launch mode a
 * checkbox is shown, and its state is exposed through DontShowAgain.
 */
using ZenbeTro.Services.Shop;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace ZenbeTro.Dialogs;

public partial class ProductBrowserView : UserControl
{
    /// <summary>Minimum horizontal travel in device-independent pixels to count as a swipe.</summary>
    private const double SwipeMinimumDip = 60.0;

    private static readonly Brush InactiveDot = new SolidColorBrush(Color.FromArgb(0x4D, 0x80, 0x80, 0x80));

    private static readonly Color DarkButtonTextColor = Color.FromRgb(0x1C, 0x1C, 0x1E);
    private static readonly Brush DarkButtonText = new SolidColorBrush(DarkButtonTextColor);

    /// <summary>
    /// The card list must hold at least one card: with an empty list, ShowCard would pass a maximum
    /// of -1 to Math.Clamp, which throws.
    /// </summary>
    private readonly IReadOnlyList<ShopCard> _cards = SysanixShop.Cards;

    private int _index;
    private Point? _touchStart;
    private int _touchDeviceId;

    /// <summary>True when presented as the launch browser rather than a manual open.</summary>
    public bool LaunchMode { get; }

    /// <summary>The "don't show again" state; meaningful only in launch mode.</summary>
    public bool DontShowAgain => LaunchMode && DontShowCheckBox.IsChecked == true;

    /// <summary>Raised by either close control; the host fades to Discover.</summary>
    public event Action Dismissed;

    /// <summary>
    /// Creates the view. <paramref name="launchMode"/> shows the
    /// "don't show again" checkbox and nothing else changes about the view.
    /// </summary>
    public ProductBrowserView(bool launchMode = false)
    {
        InitializeComponent();
        LaunchMode = launchMode;
        DontShowCheckBox.Visibility = launchMode ? Visibility.Visible : Visibility.Collapsed;

        // The hero text expects at least five entries in SysanixShop.HeroLines; any entries beyond
        // five are ignored.
        TextBlock[] heroLines =
        {
            HeroLine0, HeroLine1, HeroLine2, HeroLine3, HeroLine4
        };
        for (var line = 0; line < heroLines.Length; line++)
            heroLines[line].Text = SysanixShop.HeroLines[line];

        // Adds one dot per card, so a dot's position in DotPanel matches its card's index.
        // ShowCard depends on this.
        for (var index = 0; index < _cards.Count; index++)
        {
            DotPanel.Children.Add(new Ellipse
            {
                Width = 8,
                Height = 8,
                Margin = new Thickness(4, 0, 4, 0),
                Fill = InactiveDot
            });
        }

        // Sets up the first card, the button states and the active dot before the view is shown.
        ShowCard(0);

        // Give the cover keyboard focus once loaded so Escape and the
        // arrow keys work straight away.
        Loaded += (_, _) => Focus();

        // Preview events tunnel down to this control before its children see them. Handling them
        // here lets the arrow keys and swipes work even while a child control has focus.
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewTouchDown += OnPreviewTouchDown;
        PreviewTouchUp += OnPreviewTouchUp;
    }

    private void ShowCard(int index)
    {
        // Clamping turns out-of-range requests into no-ops at the ends. For example, at index 0 a
        // Left key calls ShowCard(-1), which becomes 0 and rebuilds the same card.
        _index = Math.Clamp(index, 0, _cards.Count - 1);

        var card = _cards[_index];
        // Each visit builds a new visual tree for the card and replaces the previous one.
        CardHost.Content = BuildCard(card);
        // The card set changes on navigation, not on a timer, so announce it.
        AutomationProperties.SetName(CardHost, card.Title);

        // The buttons are disabled at the first and last cards. Keys and swipes still call
        // ShowCard there and are stopped by the clamp.
        PreviousButton.IsEnabled = _index > 0;
        NextButton.IsEnabled = _index < _cards.Count - 1;

        for (var dot = 0; dot < DotPanel.Children.Count; dot++)
        {
            var marker = (Ellipse)DotPanel.Children[dot];
            if (dot == _index)
            {
                // Re-applied so an accent change while the cover is open
                // follows to the active dot.
                marker.SetResourceReference(Shape.FillProperty, "ShellBrushAccent");
            }
            else
            {
                // Setting Fill directly replaces any accent resource reference left over from when
                // this dot was active. Every inactive dot shares the one static brush.
                marker.Fill = InactiveDot;
            }
        }
    }

    private FrameworkElement BuildCard(ShopCard card)
    {
        // The card's accent string is parsed here; if it can't be parsed, the conversion throws
        // and the card isn't built. All the tints below reuse the accent's RGB with different
        // alpha values.
        var accent = (Color)ColorConverter.ConvertFromString(card.AccentHex);
        var accentWash = new SolidColorBrush(Color.FromArgb(0x1A, accent.R, accent.G, accent.B));

        FrameworkElement artwork;
        // A card with an image path gets a 140-unit photo circle; otherwise its emoji goes in a
        // 112-unit circle. In both cases the corner radius is half the width (140 gives 70), which
        // makes the border a circle.
        if (card.ImagePath is { } imagePath)
        {
            // Product photos sit in a circle over the accent wash.
            artwork = new Border
            {
                Width = 140,
                Height = 140,
                CornerRadius = new CornerRadius(70),
                Background = accentWash,
                Child = new Image
                {
                    Source = new BitmapImage(ProductImageUri(imagePath)),
                    Width = 96,
                    Height = 96,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
        }
        else
        {
            artwork = new Border
            {
                Width = 112,
                Height = 112,
                CornerRadius = new CornerRadius(56),
                Background = accentWash,
                Child = new TextBlock
                {
                    Text = card.Emoji,
                    FontSize = 44,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
        }

        var title = new TextBlock
        {
            Text = card.Title,
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0)
        };
        // Resource references keep the text colors in step with theme changes while the card is
        // shown.
        title.SetResourceReference(TextBlock.ForegroundProperty, "ShellBrushTextPrimary");

        var description = new TextBlock
        {
            Text = card.Description,
            FontSize = 15,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 460,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0)
        };
        description.SetResourceReference(TextBlock.ForegroundProperty, "ShellBrushTextSecondary");

        var content = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { artwork, title, description }
        };

        // The link button appears only on cards that have a URL. The URL is stored in Tag and read
        // back by ViewProduct_Click.
        if (card.Url is not null)
        {
            // The gradient runs from the full accent to a partly transparent accent. The text
            // color is chosen by contrast against the accent.
            var link = new Button
            {
                Style = (Style)FindResource("ProductLinkButtonStyle"),
                Content = "View Product",
                Background = new LinearGradientBrush(accent, Color.FromArgb(0xCC, accent.R, accent.G, accent.B), new Point(0, 0), new Point(1, 1)),
                Foreground = ProductButtonForeground(accent),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 18, 0, 0),
                Tag = card.Url
            };
            AutomationProperties.SetName(link, $"View {card.Title} product page");
            link.Click += ViewProduct_Click;
            content.Children.Add(link);
        }

        var cardBorder = new Border
        {
            Padding = new Thickness(24, 22, 24, 22),
            CornerRadius = new CornerRadius(20),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, accent.R, accent.G, accent.B)),
            Child = content
        };
        cardBorder.SetResourceReference(Border.BackgroundProperty, "ShellBrushGlassFill");
        return cardBorder;
    }

    /// <summary>
    /// Resolves a bundled image path to a pack URI in this assembly.
    /// </summary>
    internal static Uri ProductImageUri(string imagePath)
    {
        var assemblyName = typeof(ProductBrowserView).Assembly.GetName().Name;
        return new Uri($"pack://application:,,,/{assemblyName};component{imagePath}", UriKind.Absolute);
    }

    /// <summary>
    /// Picks white or near-black, whichever gives the higher WCAG contrast
    /// ratio against the accent (relative luminance).
    /// </summary>
    internal static Brush ProductButtonForeground(Color accent)
    {
        var accentLuminance = RelativeLuminance(accent);
        // White has relative luminance 1, so its contrast ratio is (1 + 0.05) / (L + 0.05). For a
        // black accent (L = 0), that is 1.05 / 0.05 = 21.
        var whiteContrast = 1.05 / (accentLuminance + 0.05);
        var darkContrast = (accentLuminance + 0.05) / (RelativeLuminance(DarkButtonTextColor) + 0.05);
        // A tie goes to white. For a pure white accent (L = 1), whiteContrast is 1.0, the dark
        // ratio is larger, and the dark text is chosen.
        return whiteContrast >= darkContrast ? Brushes.White : DarkButtonText;
    }

    private static double RelativeLuminance(Color c)
    {
        static double Linear(byte channel)
        {
            var value = channel / 255.0;
            // Linearizes an sRGB channel, with a linear segment below the 0.03928 threshold and a
            // power curve above it. Channel 0 maps to 0 and 255 maps to 1.
            return value <= 0.03928 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        // Weights the linear channels, with green counting most. Pure white sums to 1.0 and pure
        // black to 0.
        return 0.2126 * Linear(c.R) + 0.7152 * Linear(c.G) + 0.0722 * Linear(c.B);
    }

    /// <summary>
    /// Opens the card's product page in the default browser; the button's
    /// bound tag carries the URL.
    /// </summary>
    private void ViewProduct_Click(object sender, RoutedEventArgs e)
    {
        // The pattern acts only when the sender is a Button whose Tag is a string. Any other tag
        // is ignored.
        if (sender is Button { Tag: string url })
            SysanixShop.Open(url);
    }

    /// <summary>
    /// Both navigation handlers rely on ShowCard's clamp rather than checking the ends themselves.
    /// </summary>
    private void Previous_Click(object sender, RoutedEventArgs e) => ShowCard(_index - 1);

    private void Next_Click(object sender, RoutedEventArgs e) => ShowCard(_index + 1);

    /// <summary>
    /// Both close buttons raise the same event; this view doesn't tell its listener which one was
    /// pressed.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Dismissed?.Invoke();

    private void GetStarted_Click(object sender, RoutedEventArgs e) => Dismissed?.Invoke();

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                // Marking these keys as handled stops focused child controls from also acting on
                // them.
                e.Handled = true;
                Dismissed?.Invoke();
                break;
            case Key.Left:
                e.Handled = true;
                ShowCard(_index - 1);
                break;
            case Key.Right:
                e.Handled = true;
                ShowCard(_index + 1);
                break;
        }
    }

    private void OnPreviewTouchDown(object sender, TouchEventArgs e)
    {
        // A new touch overwrites the stored start, so only the most recent finger down is tracked.
        _touchStart = e.GetTouchPoint(this).Position;
        _touchDeviceId = e.TouchDevice.Id;
    }

    private void OnPreviewTouchUp(object sender, TouchEventArgs e)
    {
        // Ignores lifts from other fingers and lifts with no recorded start.
        if (_touchStart is not { } start || e.TouchDevice.Id != _touchDeviceId)
            return;

        // Clearing the start means one gesture can flip at most one card.
        _touchStart = null;
        var end = e.GetTouchPoint(this).Position;
        var deltaX = end.X - start.X;
        // For deltaX -90 and deltaY 40: 90 ≥ 60 and 90 ≥ 40 × 1.5 = 60, so this counts as a swipe
        // to the next card. For deltaX 80 and deltaY 60: 80 < 90, so it is ignored.
        var deltaY = end.Y - start.Y;

        // A swipe is a deliberate, mostly-horizontal drag. Anything more
        // vertical is a stray drag that must not flip the card.
        if (Math.Abs(deltaX) < SwipeMinimumDip || Math.Abs(deltaX) < Math.Abs(deltaY) * 1.5)
            return;

        // Dragging left (negative deltaX) moves forward, as turning a page does.
        if (deltaX < 0)
            ShowCard(_index + 1);
        else
            ShowCard(_index - 1);
    }
}
