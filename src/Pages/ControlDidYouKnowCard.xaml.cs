/*
 * Shows one fact at a time from the list DidYouKnowFacts.Load returns, on one of three faces: an
 * error face with a retry, a one-line collapsed face, and an expanded face with previous and next
 * navigation. The expanded state is read from ControlUiPreferences on load and written back on
 * every toggle. Step animates each change: the current fact slides out, the index changes, and the
 * new fact slides in. A transitioning flag and an incrementing token keep steps from overlapping
 * and let Collapse or Unloaded cancel one that is still awaiting. While the card is expanded and
 * idle, a 20-second timer advances the facts, and mouse gestures on the expanded face swipe
 * between facts, drag the card down to collapse it, or click it shut.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ZenbeTro.Helpers;

namespace ZenbeTro.Pages;

/// <summary>
/// A collapsible card of rotating "Did You Know?" facts.
/// </summary>
public partial class ControlDidYouKnowCard : UserControl
{
    /// <summary>
    /// ShowFace makes exactly one of these faces visible at a time.
    /// </summary>
    private enum Face { Error, Collapsed, Expanded }

    private const double AutoAdvanceSeconds = 20;
    /// <summary>
    /// Distances are compared against GetPosition deltas relative to the expanded face.
    /// </summary>
    private const double SwipeThreshold = 80;
    private const double CollapseDragThreshold = 30;
    private const double MoveSlop = 6;
    private const int SlideMilliseconds = 250;
    private const int SnapBackMilliseconds = 200;
    private const int SettleMilliseconds = 500;

    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so its handler can call Step and touch controls
    /// directly.
    /// </summary>
    private readonly DispatcherTimer autoAdvance = new()
    {
        Interval = TimeSpan.FromSeconds(AutoAdvanceSeconds)
    };

    private IReadOnlyList<DidYouKnowFact> facts = Array.Empty<DidYouKnowFact>();
    /// <summary>
    /// The index is reset to 0 on load and kept in range by the modular arithmetic in Step.
    /// </summary>
    private int index;
    private bool expanded;
    /// <summary>
    /// While true, Step, gestures and the navigation buttons are all blocked.
    /// </summary>
    private bool transitioning;
    /// <summary>
    /// Each Step captures a fresh value; Collapse and Unloaded increment it so that Step
    /// continuations still awaiting see a mismatch and stop.
    /// </summary>
    private int transitionToken;

    /// <summary>
    /// Null means no press is in progress, so mouse move and mouse up are ignored.
    /// </summary>
    private Point? pressStart;
    private bool moved;

    public ControlDidYouKnowCard()
    {
        InitializeComponent();
        autoAdvance.Tick += (_, _) =>
        {
            if (expanded && !transitioning)
            {
                Step(1);
            }
        };
        // The theme event is static, so the handler subscribes here and unsubscribes on Unloaded;
        // the immediate call applies whatever theme is current.
        Loaded += (_, _) =>
        {
            ShellThemeHelper.ThemeChanged += OnThemeChanged;
            OnThemeChanged(this, EventArgs.Empty);
            if (expanded)
            {
                StartAutoAdvance();
            }
        };
        // Incrementing the token aborts any in-flight Step, and resetting the offset drops a
        // half-finished slide, so a reloaded card starts cleanly.
        Unloaded += (_, _) =>
        {
            ShellThemeHelper.ThemeChanged -= OnThemeChanged;
            autoAdvance.Stop();
            transitionToken++;
            transitioning = false;
            SetFactOffset(0);
            UpdateNavigation();
        };
        // The constructor runs before Loaded, so IsLoaded is false here and the Loaded handler
        // starts auto-advance instead.
        LoadFacts();
    }

    private void LoadFacts()
    {
        try
        {
            facts = DidYouKnowFacts.Load();
            index = 0;
            // A preference that was never saved (null) starts the card collapsed.
            expanded = ControlUiPreferences.Instance.DidYouKnowExpanded ?? false;
            ShowFace(expanded ? Face.Expanded : Face.Collapsed);
            RenderFact();
            if (IsLoaded && expanded)
            {
                StartAutoAdvance();
            }
        }
        catch (Exception exception)
        {
            // Any failure shows the error face; the retry button calls LoadFacts again.
            facts = Array.Empty<DidYouKnowFact>();
            ShowFace(Face.Error);
            try { LoggingHelper.Log($"Did You Know facts could not be loaded: {exception.Message}"); }
            catch { }
        }
    }

    private void ShowFace(Face face)
    {
        ErrorFace.Visibility = face == Face.Error ? Visibility.Visible : Visibility.Collapsed;
        CollapsedFace.Visibility = face == Face.Collapsed ? Visibility.Visible : Visibility.Collapsed;
        ExpandedFace.Visibility = face == Face.Expanded ? Visibility.Visible : Visibility.Collapsed;
        CardBorder.CornerRadius = new CornerRadius(face == Face.Expanded ? 16 : 12);
        CardBorder.Padding = face == Face.Expanded ? new Thickness(16, 16, 16, 12) : new Thickness(14, 12, 14, 12);
        // Only the error face sets the background here; the other faces get theirs from
        // ApplyAppearance via RenderFact, which replaces this resource reference.
        if (face == Face.Error)
        {
            // The error state uses the fixed orange tint.
            CardBorder.SetResourceReference(Border.BackgroundProperty, "ShellControlTintOrange");
        }
    }

    private void RenderFact()
    {
        // With no facts, the previous text stays as it was.
        if (facts.Count == 0)
        {
            return;
        }

        var fact = facts[index];
        var glyph = DidYouKnowFacts.GlyphFor(fact.Icon);
        // For example, index 2 of seven facts shows "3/7".
        var counter = $"{index + 1}/{facts.Count}";
        ApplyAppearance(fact.Accent);
        CollapsedIcon.Text = glyph;
        CollapsedTitle.Text = "Did You Know? - " + fact.Title;
        CollapsedCounter.Text = counter;
        ExpandedIcon.Text = glyph;
        ExpandedCounter.Text = counter;
        ExpandedFactTitle.Text = fact.Title;
        ExpandedFactBody.Text = fact.Body;
        UpdateNavigation();
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        if (facts.Count > 0)
        {
            ApplyAppearance(facts[index].Accent);
        }
    }

    private void ApplyAppearance(Color factColor)
    {
        var theme = ShellThemeHelper.CurrentTheme;
        var accent = factColor;
        // The cast truncates each channel: an accent of (200, 100, 50) becomes (104, 52, 26).
        if (theme == ShellThemeHelper.ShellTheme.Light)
        {
            // A uniform 52% darkening deliberately preserves each fact's hue while
            // giving every accent enough contrast against the white light gradient.
            accent = Color.FromRgb(
                (byte)(factColor.R * 0.52),
                (byte)(factColor.G * 0.52),
                (byte)(factColor.B * 0.52));
        }
        else if (theme == ShellThemeHelper.ShellTheme.HighContrast)
        {
            accent = SystemColors.WindowTextColor;
        }

        // The tint is built from the raw fact color rather than the adjusted accent.
        CardBorder.Background = TintFor(factColor, theme);
        var accentBrush = Frozen(new SolidColorBrush(accent));
        // An alpha of 38 of 255 gives the icon disc roughly a 15% wash of the accent.
        var discBrush = Frozen(new SolidColorBrush(Color.FromArgb(38, accent.R, accent.G, accent.B)));
        CollapsedIconDisc.Background = discBrush;
        CollapsedIcon.Foreground = accentBrush;
        CollapsedChevron.Foreground = accentBrush;
        ExpandedIconDisc.Background = discBrush;
        ExpandedIcon.Foreground = accentBrush;
        ExpandedFactTitle.Foreground = accentBrush;
        PreviousGlyph.Foreground = accentBrush;
        NextGlyph.Foreground = accentBrush;
    }

    private void UpdateNavigation()
    {
        PreviousFactButton.IsEnabled = !transitioning;
        NextFactButton.IsEnabled = !transitioning;
    }

    private void Expand()
    {
        // Expand does nothing without facts, so the error face cannot be replaced by an empty
        // expanded face.
        if (expanded || facts.Count == 0)
        {
            return;
        }

        expanded = true;
        SaveExpandedState(true);
        ShowFace(Face.Expanded);
        RenderFact();
        StartAutoAdvance();
    }

    private void Collapse()
    {
        if (!expanded)
        {
            return;
        }

        expanded = false;
        // Incrementing the token cancels a pending Step before its next await resumes, so a
        // collapsed card never changes facts or restarts the timer.
        transitionToken++;
        transitioning = false;
        StopAutoAdvance();
        SetFactOffset(0);
        SaveExpandedState(false);
        ShowFace(Face.Collapsed);
        RenderFact();
    }

    private static void SaveExpandedState(bool value)
    {
        ControlUiPreferences.Instance.DidYouKnowExpanded = value;
        ControlUiPreferences.Instance.Save();
    }

    /// <summary>
    /// With direction 1, the current fact slides to -width; after 250 ms the index advances, the
    /// new fact is placed at +width and slides to 0. Adding facts.Count keeps the index
    /// non-negative: index 0 stepping -1 through five facts gives (0 - 1 + 5) % 5 = 4. The timer
    /// restarts only after a further 500 ms settle, and only if no newer transition or collapse
    /// happened.
    /// </summary>
    private async void Step(int direction)
    {
        if (transitioning || facts.Count == 0)
        {
            return;
        }

        StopAutoAdvance();
        transitioning = true;
        UpdateNavigation();
        var token = ++transitionToken;
        // ActualWidth is 0 before layout, and the floor of 1 keeps the slide offsets nonzero.
        var width = Math.Max(1, ExpandedFace.ActualWidth);

        SlideFact(-direction * width, SlideMilliseconds);
        await Task.Delay(SlideMilliseconds);
        if (token != transitionToken)
        {
            return;
        }

        index = (index + direction + facts.Count) % facts.Count;
        RenderFact();
        SetFactOffset(direction * width);
        SlideFact(0, SlideMilliseconds);
        await Task.Delay(SlideMilliseconds);
        if (token != transitionToken)
        {
            return;
        }

        transitioning = false;
        UpdateNavigation();
        await Task.Delay(SettleMilliseconds);
        if (token == transitionToken && expanded)
        {
            StartAutoAdvance();
        }
    }

    /// <summary>
    /// The animation starts from the transform's current value, so it continues smoothly from a
    /// partial drag.
    /// </summary>
    private void SlideFact(double to, int milliseconds)
    {
        var animation = new DoubleAnimation(to, TimeSpan.FromMilliseconds(milliseconds))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        FactTransform.BeginAnimation(TranslateTransform.XProperty, animation);
    }

    private void SetFactOffset(double x)
    {
        // An active animation overrides a local value, so the animation must be cleared before X
        // can be set.
        FactTransform.BeginAnimation(TranslateTransform.XProperty, null);
        FactTransform.X = x;
    }

    private void StartAutoAdvance()
    {
        if (!expanded || transitioning || facts.Count == 0)
        {
            return;
        }

        // Stopping before starting restarts the full 20-second interval instead of keeping the
        // time already elapsed.
        autoAdvance.Stop();
        autoAdvance.Start();
    }

    private void StopAutoAdvance() => autoAdvance.Stop();

    private void OnExpandClicked(object sender, RoutedEventArgs e) => Expand();

    private void OnCollapseClicked(object sender, RoutedEventArgs e) => Collapse();

    private void OnPreviousClicked(object sender, RoutedEventArgs e) => Step(-1);

    private void OnNextClicked(object sender, RoutedEventArgs e) => Step(1);

    private void OnRetryClicked(object sender, RoutedEventArgs e) => LoadFacts();

    // A press on the expanded face starts a swipe or drag gesture; a plain click on
    // an empty area collapses the card.
    private void OnExpandedMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (transitioning)
        {
            return;
        }

        pressStart = e.GetPosition(ExpandedFace);
        moved = false;
        // Capturing the mouse keeps move and up events arriving even when the pointer leaves the
        // card mid-gesture.
        ExpandedFace.CaptureMouse();
    }

    private void OnExpandedMouseMove(object sender, MouseEventArgs e)
    {
        if (pressStart is not { } start || transitioning || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var position = e.GetPosition(ExpandedFace);
        var dx = position.X - start.X;
        var dy = position.Y - start.Y;
        // Movements of less than 6 in both axes are treated as a click; once movement passes that
        // limit, the press counts as a drag until release.
        if (!moved && Math.Abs(dx) < MoveSlop && Math.Abs(dy) < MoveSlop)
        {
            return;
        }

        moved = true;
        SetFactOffset(dx);
    }

    private void OnExpandedMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (pressStart is not { } start)
        {
            return;
        }

        var end = e.GetPosition(ExpandedFace);
        // The press and the capture are cleared before the transitioning check, so a gesture
        // always ends even if it has no effect.
        pressStart = null;
        ExpandedFace.ReleaseMouseCapture();
        var wasDragging = moved;
        moved = false;
        if (transitioning)
        {
            return;
        }

        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        // The horizontal swipe is checked first: dx = -120 steps to the next fact and dx = +90 to
        // the previous one, even when dy would also pass the collapse threshold.
        if (Math.Abs(dx) > SwipeThreshold)
        {
            Step(dx > 0 ? -1 : 1);
        }
        else if (dy > CollapseDragThreshold)
        {
            Collapse();
        }
        else if (wasDragging)
        {
            // A drag too short to trigger anything animates the fact back to its resting position.
            SlideFact(0, SnapBackMilliseconds);
        }
        else if (e.OriginalSource is Grid or Border)
        {
            Collapse();
        }
    }

    /// <summary>
    /// The card background for the fact's accent. In the light theme the gradient ends
    /// in white with a tenth of the accent blended in.
    /// </summary>
    private static Brush TintFor(Color accent, ShellThemeHelper.ShellTheme theme)
    {
        // Since 2295 is 9 × 255, this blends nine tenths white with one tenth of the channel: a
        // channel of 200 gives (2295 + 200) / 10 = 249.
        byte LightTint(byte channel) => (byte)((2295 + channel) / 10);
        if (theme == ShellThemeHelper.ShellTheme.HighContrast)
        {
            return SystemColors.WindowBrush;
        }

        if (theme == ShellThemeHelper.ShellTheme.Light)
        {
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1)
            };
            brush.GradientStops = new GradientStopCollection
            {
                new GradientStop(Colors.White, 0),
                new GradientStop(Color.FromRgb(249, 249, 251), 0.5),
                new GradientStop(Color.FromRgb(LightTint(accent.R), LightTint(accent.G), LightTint(accent.B)), 1)
            };
            return Frozen(brush);
        }

        // In the dark theme, the gradient runs from a translucent accent to a fixed dark color.
        return Frozen(new LinearGradientBrush(
            Color.FromArgb(56, accent.R, accent.G, accent.B),
            Color.FromArgb(204, 20, 26, 42),
            new Point(0, 0),
            new Point(1, 1)));
    }

    /// <summary>
    /// Freeze makes the brush read-only, and returning the same instance lets brushes be built and
    /// frozen in one expression.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}

/// <summary>
/// One fact shown by the card, with its glyph name and accent color.
/// </summary>
internal sealed record DidYouKnowFact(
    string Id,
    string Title,
    string Body,
    string Icon,
    System.Windows.Media.Color Accent);
