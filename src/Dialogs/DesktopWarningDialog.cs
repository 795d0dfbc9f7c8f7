/*
 * Builds borderless, rounded modal prompt windows with a warning badge, a heading, a wrapped
 * message and a bottom row of one or two text buttons. The two public entry points differ only in
 * the dismiss label, whether the second button is required, and that button's brush. They return
 * an unshown Window. The caller is expected to show it with ShowDialog and read DialogResult:
 * false from the dismiss button or Escape, true from the action button. Most colours are dynamic
 * resource references, so they follow the resources in effect when the window renders.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ZenbeTro.Dialogs;

internal static class DesktopWarningDialog
{
    /// <summary>
    /// Confirmation form. The action button is always present and uses the danger brush, while
    /// Cancel stays the default-focused, non-default choice, so Enter never triggers the action.
    /// </summary>
    internal static Window Create(Window owner, string heading, string description, string action) => Create(owner, heading, description, "Cancel", action, "MacBrushDanger");

    /// <summary>
    /// Alert form. With no extraAction only the OK button is built. Because the label is "OK", that
    /// button also becomes the default, so Enter and Escape both dismiss it.
    /// </summary>
    internal static Window CreateAlert(Window owner, string heading, string description, string? extraAction = null) => Create(owner, heading, description, "OK", extraAction, "ShellBrushAccent");

    private static Window Create(Window owner, string heading, string description, string dismiss, string? action, string actionForeground)
    {
        // WPF only permits AllowsTransparency with WindowStyle.None. The transparent background
        // lets the rounded Border below define the visible shape.
        var prompt = new Window
        {
            Owner = owner,
            Title = heading,
            Width = 380,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent
        };

        // ClipToBounds keeps the button row's square corners from drawing past the 16-pixel
        // rounded edge.
        var border = new Border
        {
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true
        };
        border.SetResourceReference(Border.BackgroundProperty, "ShellBrushPowerCardFill");

        var stack = new StackPanel();
        var iconAccent = new Grid
        {
            Width = 60,
            Height = 60,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 24, 0, 12)
        };

        iconAccent.Children.Add(new Ellipse
        {
            Fill = new SolidColorBrush(Color.FromArgb(51, 255, 149, 0))
        });

        var iconPath = new Path
        {
            Width = 28,
            Height = 26,
            Stretch = Stretch.Fill,
            Data = Geometry.Parse("M 14,1 L 27,24 Q 28,26 25,26 L 3,26 Q 0,26 1,24 Z")
        };
        iconPath.SetResourceReference(Shape.FillProperty, "ShellBrushWarning");
        iconAccent.Children.Add(iconPath);

        iconAccent.Children.Add(new TextBlock
        {
            Text = "!",
            Foreground = Brushes.Black,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 3, 0, 0)
        });

        stack.Children.Add(iconAccent);

        var title = new TextBlock
        {
            Text = heading,
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(24, 0, 24, 16)
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "ShellBrushTextPrimary");
        stack.Children.Add(title);

        var messageText = new TextBlock
        {
            Text = description,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            FontSize = 14,
            Margin = new Thickness(24, 0, 24, 24)
        };
        messageText.SetResourceReference(TextBlock.ForegroundProperty, "ShellBrushTextSecondary");
        stack.Children.Add(messageText);

        var divider = new Border
        {
            Height = 1
        };
        divider.SetResourceReference(Border.BackgroundProperty, "ShellBrushDivider");
        stack.Children.Add(divider);

        var actions = new Grid
        {
            Height = 50
        };
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        // The dismiss button sits alone in column 0. When an action exists, a second column is
        // added, so the row splits into two equal halves.
        var cancel = CreateAction(dismiss, "ShellBrushAccent");
        // IsCancel maps Escape to this button's Click, so closing by keyboard yields DialogResult
        // false just like clicking it.
        cancel.IsCancel = true;
        cancel.IsDefault = dismiss == "OK";
        // Setting DialogResult closes a window opened with ShowDialog. It throws if the window was
        // shown modelessly.
        cancel.Click += (_, _) => prompt.DialogResult = false;
        actions.Children.Add(cancel);

        if (action is not null)
        {
            actions.ColumnDefinitions.Add(new ColumnDefinition());
            var proceed = CreateAction(action, actionForeground);
            proceed.Click += (_, _) => prompt.DialogResult = true;
            Grid.SetColumn(proceed, 1);
            actions.Children.Add(proceed);

            // Vertical separator on the left edge of column 1. It is not hit-testable, so clicks
            // along that line still reach the action button.
            var divider2 = new Border
            {
                Width = 1,
                Height = 50,
                HorizontalAlignment = HorizontalAlignment.Left,
                IsHitTestVisible = false
            };
            divider2.SetResourceReference(Border.BackgroundProperty, "ShellBrushDivider");
            Grid.SetColumn(divider2, 1);
            actions.Children.Add(divider2);
        }

        stack.Children.Add(actions);

        border.Child = stack;
        prompt.Content = border;

        // Focus is deferred to Loaded because the button cannot take keyboard focus before the
        // window's visual tree exists.
        prompt.Loaded += (_, _) => cancel.Focus();
        return prompt;
    }

    /// <summary>
    /// The label brush is a resource key, not a brush, so each button resolves its foreground
    /// dynamically.
    /// </summary>
    private static Button CreateAction(string text, string foreground)
    {
        var button = new Button
        {
            Content = text,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        button.SetResourceReference(Control.ForegroundProperty, foreground);

        // The custom template removes the standard button chrome and hover visuals, leaving only
        // centred content.
        var template = new ControlTemplate(typeof(Button));
        var box = new FrameworkElementFactory(typeof(Border));
        // A transparent brush rather than none keeps the whole cell clickable, not just the text
        // glyphs.
        box.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        box.AppendChild(content);
        template.VisualTree = box;
        button.Template = template;
        button.SetResourceReference(FrameworkElement.FocusVisualStyleProperty, "MacFocusVisualStyle");
        return button;
    }
}
