/*
 * Shows a "History" sheet built from the shared charge event store: summary tiles, a list of
 * expandable session rows, a Fleet offer or saved notice, and a timeline bar with hour ticks. The
 * constructor applies the theme palette, subscribes to store, fleet and theme changes, and starts
 * a one-minute timer. Each of these leads to Refresh, which rebuilds the tiles, the rows and the
 * timeline from scratch. Row expansion survives those rebuilds through a set of session keys.
 * Expanding or collapsing a row animates its measurement panel's height and then re-clamps the
 * window into the work area.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using ZenbeTro.Helpers;
using ZenbeTro.Services.Fleet;
using ZenbeTro.Services.History;

namespace ZenbeTro.Dialogs;

/// <summary>One-measurement-per-session log of how the PC charged, shown as "History".
/// Everything is computed from the local <see cref="ChargeEventStore"/> (UTC instants); the clock
/// ticks once a minute only while this sheet is open.</summary>
public partial class ChargeHistoryWindow : Window
{
    /// <summary>
    /// Horizontal padding on each side of the bar inside TimelineHost; DrawTimeline also uses it as
    /// the top offset of the tick notches.
    /// </summary>
    private const double BarInset = 14;
    /// <summary>
    /// Height of the clip rectangle around the bar; half of it is the corner radius, which gives
    /// the bar round ends.
    /// </summary>
    private const double BarHeight = 12;

    /// <summary>
    /// Long-lived shared instances whose Changed events this window subscribes to in the
    /// constructor and must unsubscribe from in Closed.
    /// </summary>
    private readonly ChargeEventStore store = ChargeEventStore.Shared;
    private readonly FleetController fleet = FleetController.Instance;
    private readonly System.Windows.Threading.DispatcherTimer minuteTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// Holds the keys of the sessions whose rows are open, so a row reopens without animation when
    /// Refresh rebuilds it.
    /// </summary>
    private readonly HashSet<string> expandedRows = [];
    /// <summary>
    /// Set in the Closed handler so that a refresh queued before the window closed does nothing
    /// when it runs.
    /// </summary>
    private bool closed;

    /// <summary>Set when the Fleet unlink offer sends the user on to Fleet Settings.</summary>
    internal bool FleetSetupRequested { get; private set; }

    public ChargeHistoryWindow()
    {
        InitializeComponent();
        // Must run before Refresh, because Segment fetches brushes with FindResource, which throws
        // if the History keys are not yet in Resources.
        ApplyBrushes();
        store.Changed += OnHistoryChanged;
        fleet.Changed += OnHistoryChanged;
        ShellThemeHelper.ThemeChanged += OnShellThemeChanged;
        // Re-rendering every minute moves "now" forward, so durations and the timeline's right
        // edge keep advancing while the sheet is open.
        minuteTimer.Tick += (_, _) => Refresh();
        minuteTimer.Start();
        // Reverses every subscription, so the shared store, the fleet controller and the static
        // theme event stop holding this window after it closes.
        Closed += (_, _) =>
        {
            closed = true;
            minuteTimer.Stop();
            store.Changed -= OnHistoryChanged;
            fleet.Changed -= OnHistoryChanged;
            ShellThemeHelper.ThemeChanged -= OnShellThemeChanged;
        };
        // First render; later renders come only from the timer, the change events and theme
        // switches.
        Refresh();
    }

    private void OnHistoryChanged()
    {
        // The handler may be raised off the UI thread, so it posts to the dispatcher; nothing is
        // posted once the dispatcher is shutting down.
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        // BeginInvoke runs later, so the closed flag is checked when the work actually runs, not
        // when it is queued.
        _ = Dispatcher.BeginInvoke(new Action(() => { if (!closed) Refresh(); }));
    }

    /// <summary>The History palette from <c>ShellThemeHelper.CurrentTheme</c> — light / dark /
    /// high-contrast per the platform's real semantic roles, all already in the sheet's tree.</summary>
    private void OnShellThemeChanged(object? sender, EventArgs e)
    {
        // Timeline rectangles hold the brush objects returned by FindResource rather than dynamic
        // references, so the timeline must be redrawn to pick up the new palette.
        ApplyBrushes();
        Refresh();
    }

    private void ApplyBrushes()
    {
        // Light and high contrast are handled explicitly; every other theme value falls through to
        // the dark palette.
        switch (ShellThemeHelper.CurrentTheme)
        {
            case ShellThemeHelper.ShellTheme.Light:
                Set("HistoryPageBrush", "#FFF2F2F7");      // secondarySystemBackground #F2F2F7
                Set("HistoryGroupBrush", "#FFFFFFFF");     // systemBackground #FFFFFF
                Set("HistoryDividerBrush", "#FFC6C6C8");   // separator #C6C6C8
                Set("HistoryChargingBrush", "#FF248A3D");
                Set("HistoryDischargingBrush", "#FF0E8CA3");
                Set("HistoryPausedBrush", "#590E8CA3");    // Discharging @ 35%
                Set("HistoryUnknownBrush", "#FFD1D1D6");   // systemGray5 #D1D1D6
                Set("HistoryFleetBrush", "#FF007AFF");
                Set("HistoryFleetTintBrush", "#14007AFF");   // 8%
                Set("HistoryFleetStrokeBrush", "#40007AFF"); // 25%
                break;
            case ShellThemeHelper.ShellTheme.HighContrast:
                // Bind to the resolved shell SystemColors brushes (black/white/WindowText/
                // Highlight), recolored live by ShellThemeHelper — never hardcoded while HC is on.
                Resources["HistoryPageBrush"] = TryFindResource("ShellBrushBackground");
                // Copies the shell brushes found at this moment under the History keys, so
                // elements with dynamic references to the History keys follow them;
                // TryFindResource yields null rather than throwing when a key is absent.
                Resources["HistoryGroupBrush"] = TryFindResource("ShellBrushFooter");
                Resources["HistoryDividerBrush"] = TryFindResource("ShellBrushDivider");
                Resources["HistoryChargingBrush"] = TryFindResource("ShellBrushAccent");
                Resources["HistoryDischargingBrush"] = TryFindResource("ShellBrushTextPrimary");
                Resources["HistoryPausedBrush"] = TryFindResource("ShellBrushTextTertiary");
                Resources["HistoryUnknownBrush"] = TryFindResource("ShellBrushTrackOff");
                Resources["HistoryFleetBrush"] = TryFindResource("ShellBrushAccent");
                Resources["HistoryFleetTintBrush"] = TryFindResource("ShellBrushBackground"); // 8% → system 12% family
                Resources["HistoryFleetStrokeBrush"] = TryFindResource("ShellBrushAccent");   // 25% → HC "stroke"
                break;
            default:
                Set("HistoryPageBrush", "#FF1E1E1E");      // secondarySystemBackground #1E1E1E
                Set("HistoryGroupBrush", "#FF323232");     // tertiarySystemBackground #323232
                Set("HistoryDividerBrush", "#FF434343");   // separator #434343
                Set("HistoryChargingBrush", "#FF30D158");
                Set("HistoryDischargingBrush", "#FF40C8E0");
                Set("HistoryPausedBrush", "#5940C8E0");    // Discharging @ 35%
                Set("HistoryUnknownBrush", "#FF3A3A3C");   // systemGray5 #3A3A3C
                Set("HistoryFleetBrush", "#FF0A84FF");
                Set("HistoryFleetTintBrush", "#140A84FF");   // 8%
                Set("HistoryFleetStrokeBrush", "#400A84FF"); // 25%
                break;
        }
    }

    /// <summary>
    /// Parses an ARGB hex string (ColorConverter throws on a malformed one) and freezes the brush.
    /// Replacing the resource entry updates every element that refers to the key dynamically.
    /// </summary>
    private void Set(string key, string argb)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(argb));
        brush.Freeze();
        Resources[key] = brush;
    }

    // ---------------------------------------------------------------- window chrome

    private Rect WorkArea()
        => Services.Layout.DialogWindowFit.TryGetWorkArea(this, out var area)
            ? area
            : SystemParameters.WorkArea;

    /// <summary>
    /// Runs once the window handle exists. It caps the height at 90% of the work area and sets the
    /// width to 520 or the work width minus 32, whichever is smaller. With a 1366×728 area that
    /// gives a MaxHeight of 655.2 and a Width of 520; a 400-wide area gives a Width of 368.
    /// Math.Max(1, …) keeps both positive on a tiny or empty area.
    /// </summary>
    private void Sheet_SourceInitialized(object? sender, EventArgs e)
    {
        var area = WorkArea();
        MaxHeight = Math.Max(1, area.Height * 0.9);
        Width = Math.Min(520, Math.Max(1, area.Width - 32));
    }

    private void Sheet_Loaded(object? sender, RoutedEventArgs e) => KeepInWorkArea();

    private void Sheet_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Before Loaded the position is not settled; Sheet_Loaded performs the first clamp.
        if (IsLoaded) KeepInWorkArea();
    }

    /// <summary>Expanding a Charge Stats row grows the sheet; re-clamp its origin when the work
    /// area changes, and again as a height animation settles, so it never ends off-screen.</summary>
    private void KeepInWorkArea()
    {
        var area = WorkArea();
        // Left and Top are NaN until the window has a position, and a zero size has nothing to
        // clamp, so both axes are skipped in those cases. Otherwise each origin is passed to
        // ClampOrigin along with its extent and the work-area edge and length.
        if (double.IsFinite(Left) && ActualWidth > 0)
            Left = Services.Layout.LandscapeLayoutRules.ClampOrigin(Left, ActualWidth, area.Left, area.Width);
        if (double.IsFinite(Top) && ActualHeight > 0)
            Top = Services.Layout.LandscapeLayoutRules.ClampOrigin(Top, ActualHeight, area.Top, area.Height);
    }

    private void NavBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove must be called while the left button is down, which this handler guarantees;
        // double clicks don't start a drag.
        if (e.ClickCount == 1) DragMove();
    }

    /// <summary>Alt+F4 closes the sheet (close, not hide).</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey; marking the
        // event handled stops further processing of the keystroke.
        if (e.Key == Key.System && e.SystemKey == Key.F4)
        {
            e.Handled = true;
            Close();
            return;
        }
        base.OnKeyDown(e);
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Close();

    private void SetUpFleet_Click(object sender, RoutedEventArgs e)
    {
        // Set before Close so the flag is already true when Closed handlers run and after the
        // window is gone.
        FleetSetupRequested = true;
        Close();
    }

    // ---------------------------------------------------------------- summary + log rows

    private void Refresh()
    {
        // A single instant is shared by the tiles and the session rows so they agree; DrawTimeline
        // reads its own clock.
        var now = DateTimeOffset.UtcNow;
        var events = store.Events;

        // Compact summary tiles (nil until the first of the two has happened).
        var tiles = ChargeHistoryPresentation.Summary(events, now);
        // A null summary means nothing has happened yet. The empty title and card then replace the
        // tiles and the sessions card, and each pair is always shown as opposites.
        var hasEvents = tiles is not null;
        Tiles.Visibility = hasEvents ? Visibility.Visible : Visibility.Collapsed;
        EmptyTitle.Visibility = hasEvents ? Visibility.Collapsed : Visibility.Visible;
        EmptyCard.Visibility = hasEvents ? Visibility.Collapsed : Visibility.Visible;
        SessionsCard.Visibility = hasEvents ? Visibility.Visible : Visibility.Collapsed;
        if (tiles is not null)
        {
            ChargesTitle.Text = tiles.ChargesTitle;
            ChargesTime.Text = tiles.ChargesTime;
            DischargesTitle.Text = tiles.DischargesTitle;
            DischargesTime.Text = tiles.DischargesTime;
            // The automation name combines title and time, so a screen reader announces both for
            // each tile.
            AutomationProperties.SetName(ChargesTile, $"{tiles.ChargesTitle}, {tiles.ChargesTime}");
            AutomationProperties.SetName(DischargesTile, $"{tiles.DischargesTitle}, {tiles.DischargesTime}");
        }

        // Rows are rebuilt from scratch on every refresh; the open state comes back through
        // expandedRows and the session keys.
        Rows.Children.Clear();
        var sessions = ChargeSessions.Sessions(events, now, ChargeHistoryPresentation.Span, store.LiveStats);
        var tz = TimeZoneInfo.Local;
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        for (var index = 0; index < sessions.Count; index++)
        {
            // A divider goes only between rows, never before the first one.
            if (index > 0) Rows.Children.Add(Divider());
            var row = ChargeHistoryPresentation.ToRow(sessions[index], now, tz, culture);
            Rows.Children.Add(BuildRow(row, ChargeHistoryPresentation.Key(sessions[index])));
        }

        var linked = fleet.IsLinked;
        // Exactly one of the Fleet offer and the saved notice is visible, depending on whether the
        // fleet is linked.
        FleetOffer.Visibility = linked ? Visibility.Collapsed : Visibility.Visible;
        FleetSaved.Visibility = linked ? Visibility.Visible : Visibility.Collapsed;

        // Redraws the timeline as part of the refresh so the bar matches the same store contents.
        DrawTimeline();
    }

    /// <summary>1px hairline, inset 52 from the leading edge (below the dot badge).</summary>
    private static Border Divider()
    {
        // The 52 inset equals the row's 12 left margin plus the 28-wide badge plus its 12 right
        // margin, so the line starts under the text column.
        var divider = new Border
        {
            Height = 1,
            Margin = new Thickness(52, 0, 0, 0)
        };
        divider.SetResourceReference(Border.BackgroundProperty, "HistoryDividerBrush");
        return divider;
    }

    private UIElement BuildRow(ChargeHistoryPresentation.Row row, string key)
    {
        // An open row is built already expanded, with no animation, when Refresh rebuilds it.
        var expanded = expandedRows.Contains(key);
        var brushKey = row.IsCharging ? "HistoryChargingBrush" : "HistoryDischargingBrush";

        // "Now" encodes state with fill opacity (solid vs faint) plus glyph; white glyph on the
        // solid dot, tinted glyph on the faint one.
        var dot = new Ellipse { Opacity = row.IsOngoing ? 1 : 0.15 };
        // A dynamic resource reference, so a theme switch recolors the dot without a rebuild.
        dot.SetResourceReference(Shape.FillProperty, brushKey);
        var glyph = new System.Windows.Controls.TextBlock
        {
            Text = row.IsCharging ? "\uE945" : "\uE855", // BatteryCharging / Battery
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // An ongoing row shows a white glyph on a solid dot; any other row shows a glyph tinted
        // with the state brush on a dot at 15% opacity.
        if (row.IsOngoing) glyph.Foreground = System.Windows.Media.Brushes.White;
        else glyph.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, brushKey);
        var badge = new System.Windows.Controls.Grid
        {
            Width = 28,
            Height = 28,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        badge.Children.Add(dot);
        badge.Children.Add(glyph);

        var title = new System.Windows.Controls.TextBlock
        {
            Text = row.Title,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Title and meta sit in a star/auto grid (set up below), so a long title is trimmed with
        // an ellipsis rather than pushing the duration out.
        title.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ShellBrushTextPrimary");

        var meta = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The "Now" pill appears only for the ongoing session; the duration's 8px left margin
        // applies only when the pill precedes it.
        if (row.IsOngoing)
        {
            var nowLabel = new System.Windows.Controls.TextBlock
            {
                Text = "Now",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            };
            var nowPill = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 1, 8, 2), Child = nowLabel };
            nowPill.SetResourceReference(Border.BackgroundProperty, brushKey);
            meta.Children.Add(nowPill);
        }
        if (row.DurationText is not null)
        {
            var durationLabel = new System.Windows.Controls.TextBlock
            {
                Text = row.DurationText,
                FontSize = 14,
                Margin = new Thickness(row.IsOngoing ? 8 : 0, 0, 0, 0)
            };
            durationLabel.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ShellBrushTextSecondary");
            meta.Children.Add(durationLabel);
        }

        // Headline grid: figure/ongoing title, trailing duration badge.
        var headlineGrid = new System.Windows.Controls.Grid();
        // Star column for the title and auto column for the pill and duration, which therefore
        // always keep their full width.
        headlineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headlineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headlineGrid.Children.Add(title);
        System.Windows.Controls.Grid.SetColumn(meta, 1);
        headlineGrid.Children.Add(meta);

        var detail = new System.Windows.Controls.TextBlock
        {
            Text = row.Detail,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0)
        };
        detail.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ShellBrushTextSecondary");
        var text = new System.Windows.Controls.StackPanel();
        text.Children.Add(headlineGrid);
        // The detail line is left out when empty, so rows without detail have no 3px gap under the
        // headline.
        if (row.Detail.Length > 0) text.Children.Add(detail);

        // The same transform is animated later by SetRowOpen; its starting angle matches the open
        // state, so a rebuilt open row shows an upturned chevron.
        var turn = new RotateTransform(expanded ? 180 : 0);
        var chevron = new System.Windows.Controls.TextBlock
        {
            Text = "\uE70D", // ChevronDown
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 11,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = turn
        };
        chevron.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ShellBrushTextTertiary");

        // Three columns: the badge, the text (taking the remaining width), and the chevron at the
        // trailing edge.
        var content = new System.Windows.Controls.Grid { Margin = new Thickness(12, 10, 12, 10) };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.Children.Add(badge);
        System.Windows.Controls.Grid.SetColumn(text, 1);
        content.Children.Add(text);
        System.Windows.Controls.Grid.SetColumn(chevron, 2);
        content.Children.Add(chevron);

        // One accessible row (a toggle button) spanning the whole row; the measurement panel
        // opens on demand instead of streaming tables forever.
        var toggle = new System.Windows.Controls.Primitives.ToggleButton
        {
            IsChecked = expanded,
            Style = (Style)FindResource("HistoryRowToggleStyle"),
            Content = content
        };
        // The content is a composite of several elements, so the row's single accessible name
        // comes from row.Description.
        AutomationProperties.SetName(toggle, row.Description);
        // ClipToBounds hides content while the animated height is below the natural height; the 52
        // left padding aligns measurements with the text column.
        var measurements = new Border
        {
            ClipToBounds = true,
            Padding = new Thickness(52, 0, 12, 12),
            Visibility = expanded ? Visibility.Visible : Visibility.Collapsed,
            Child = BuildMeasurements(row.Measurements)
        };
        // Handlers are attached after IsChecked was set in the initializer, so the initial state
        // neither animates nor touches expandedRows.
        toggle.Checked += (_, _) => SetRowOpen(key, measurements, turn, true);
        toggle.Unchecked += (_, _) => SetRowOpen(key, measurements, turn, false);
        // Enter toggles the row as well.
        toggle.PreviewKeyDown += (_, e) =>
        {
            // Flipping IsChecked raises Checked or Unchecked, so Enter follows the same path as a
            // click; marking it handled keeps the button from processing Enter as well.
            if (e.Key != Key.Enter) return;
            toggle.IsChecked = !toggle.IsChecked.GetValueOrDefault();
            e.Handled = true;
        };

        return new System.Windows.Controls.StackPanel { Children = { toggle, measurements } };
    }

    private void SetRowOpen(string key, Border measurements, RotateTransform turn, bool open)
    {
        // The key set is updated first, so a Refresh during the animation rebuilds the row in its
        // new state.
        if (open) expandedRows.Add(key); else expandedRows.Remove(key);

        // With client-area animations turned off, the duration is zero and the row jumps straight
        // to its end state.
        var duration = TimeSpan.FromMilliseconds(SystemParameters.ClientAreaAnimation ? 180 : 0);
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
        turn.BeginAnimation(RotateTransform.AngleProperty,
            new System.Windows.Media.Animation.DoubleAnimation(open ? 180 : 0, duration) { EasingFunction = ease });

        if (open)
        {
            measurements.Visibility = Visibility.Visible;
            // Height is reset to auto (NaN) so Measure reports the natural height, with the width
            // limited to the rows panel and the height unlimited. If that natural height is 120,
            // the animation runs from 0 to 120.
            measurements.Height = double.NaN;
            measurements.Measure(new Size(Math.Max(0, Rows.ActualWidth), double.PositiveInfinity));
            var up = new System.Windows.Media.Animation.DoubleAnimation(0, measurements.DesiredSize.Height, duration)
            {
                EasingFunction = ease
            };
            up.Completed += (_, _) => FinishRowHeight(measurements, false);
            measurements.BeginAnimation(HeightProperty, up);
        }
        else
        {
            // Collapses from the current rendered height, so a row reversed mid-expansion shrinks
            // from wherever it is.
            var down = new System.Windows.Media.Animation.DoubleAnimation(
                measurements.ActualHeight, 0, duration) { EasingFunction = ease };
            down.Completed += (_, _) => FinishRowHeight(measurements, true);
            measurements.BeginAnimation(HeightProperty, down);
        }
    }

    private void FinishRowHeight(Border measurements, bool collapsed)
    {
        // Removing the animation drops its held end value; without this the animated height would
        // stay pinned and later content changes would not resize the panel.
        measurements.BeginAnimation(HeightProperty, null);
        measurements.Height = double.NaN;
        // Collapsing only after the animation ends keeps the shrink visible instead of hiding the
        // panel at once.
        if (collapsed) measurements.Visibility = Visibility.Collapsed;
        // The sheet's height changed, so the window origin is re-clamped into the work area.
        KeepInWorkArea(); // the sheet's height changed; never let its origin run off-screen
    }

    private static UIElement BuildMeasurements(IReadOnlyList<ChargeHistoryPresentation.Measurement> items)
    {
        // A null or empty list produces a single message instead of an empty grid.
        if (items is not { Count: > 0 })
        {
            var none = new System.Windows.Controls.TextBlock
            {
                Text = "No measurements for this session",
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            };
            none.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ShellBrushTextSecondary");
            return none;
        }

        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var index = 0; index < items.Count; index++)
        {
            var item = items[index];
            // One auto-height row per measurement; the auto label column sizes to the longest
            // label and values wrap in the star column.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Labels stay gray across mode/appearance changes (the platform's data-table look).
            var labelText = new System.Windows.Controls.TextBlock
            {
                Text = item.Label,
                FontSize = 12,
                Margin = new Thickness(0, 2, 16, 6)
            };
            labelText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ShellBrushTextSecondary");
            System.Windows.Controls.Grid.SetRow(labelText, index);
            grid.Children.Add(labelText);

            var valueText = new System.Windows.Controls.TextBlock
            {
                Text = item.Value,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 6)
            };
            // Values that are not available are drawn in the tertiary brush, while available ones
            // use the primary text brush.
            valueText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
                item.Available ? "ShellBrushTextPrimary" : "ShellBrushTextTertiary");
            System.Windows.Controls.Grid.SetRow(valueText, index);
            System.Windows.Controls.Grid.SetColumn(valueText, 1);
            grid.Children.Add(valueText);
        }
        return grid;
    }

    // ---------------------------------------------------------------- timeline

    /// <summary>Split the bar at state boundaries and paint each span in its color, in ONE
    /// measure pass so adjacent spans share a single rasterized pixel edge (per-element pixel
    /// ceiling rounding painted fractional seams opaque, tinting "uncharged" runs).</summary>
    private void Timeline_SizeChanged(object? sender, SizeChangedEventArgs e) => DrawTimeline();

    /// <summary>
    /// Maps the nullable state to a brush: true is charging, false uses the paused brush, and null
    /// is unknown.
    /// </summary>
    private Brush Segment(bool? charging)
        => (Brush)FindResource(charging is true ? "HistoryChargingBrush"
                               : charging is false ? "HistoryPausedBrush" : "HistoryUnknownBrush");

    private void DrawTimeline()
    {
        // The track is the host width less the inset on both sides, at least 1; a 460-wide host
        // gives 432.
        var trackWidth = Math.Max(TimelineHost.ActualWidth - BarInset * 2, 1);
        var now = DateTimeOffset.UtcNow;
        var span = ChargeHistoryPresentation.Span;
        var events = store.Events;

        BarSegments.Children.Clear();
        BarSegments.ColumnDefinitions.Clear();
        foreach (var segment in ChargeTimeline.Segments(events, now, span))
        {
            // Each segment's length becomes a star weight, so columns share the track in
            // proportion; segments with zero or negative length are skipped and get no column.
            var width = segment.End - segment.Start;
            if (width <= 0) continue;
            BarSegments.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
            var rectangle = new Rectangle { Fill = Segment(segment.Charging) };
            System.Windows.Controls.Grid.SetColumn(rectangle, BarSegments.ColumnDefinitions.Count - 1);
            BarSegments.Children.Add(rectangle);
        }
        // The clip is the track size with radius BarHeight/2 (6), which rounds both ends of the
        // bar into a pill.
        BarClip.Clip = new RectangleGeometry(new Rect(0, 0, trackWidth, BarHeight), BarHeight / 2, BarHeight / 2);

        TickCanvas.Children.Clear();
        var tz = TimeZoneInfo.Local;
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        foreach (var tick in ChargeTimeline.HourTicks(now, span, 3, tz))
        {
            // Tick positions are fractions of the track, offset by the inset; a position of 0.5 on
            // a 432 track gives x = 14 + 216 = 230. The 1px notch is shifted 0.5 left so that it
            // is centered on x.
            var x = BarInset + tick.Position * trackWidth;
            var notch = new Rectangle { Width = 1, Height = 4 };
            notch.SetResourceReference(Shape.FillProperty, "ShellBrushTextTertiary");
            Canvas.SetLeft(notch, x - 0.5);
            Canvas.SetTop(notch, BarInset);
            TickCanvas.Children.Add(notch);

            var label = new System.Windows.Controls.TextBlock
            {
                Text = ChargeHistoryPresentation.Time(tick.Date, tick.Date, tz, culture),
                FontSize = 11
            };
            label.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ShellBrushTextSecondary");
            // Measured first so the label can be centered on the tick. It is then clamped inside
            // the host, so a 40-wide label at x = 14 gets left = −6, which becomes 0.
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var left = Math.Clamp(x - label.DesiredSize.Width / 2, 0,
                Math.Max(0, TimelineHost.ActualWidth - label.DesiredSize.Width));
            Canvas.SetLeft(label, left);
            // A top of 18 places labels just below the notches, which span 14 to 18.
            Canvas.SetTop(label, 18);
            TickCanvas.Children.Add(label);
        }
    }
}
