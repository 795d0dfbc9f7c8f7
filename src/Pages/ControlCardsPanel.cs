/*
 * Lays out named cards in one or two columns, lets the user reorder them by mouse drag, touch drag
 * or Alt+arrow keys, and lets registered cards be dismissed by a horizontal mouse swipe.
 * MeasureOverride turns the saved name list into a child order and column per card, stacks
 * non-spanning cards into columns, stretches one fill card, appends spanning cards underneath and
 * stores a slot per child that ArrangeOverride centres. Mouse gestures share the press fields: a
 * press arms a card, movement picks swipe or drag, and a drag runs DoDragDrop while DragOver
 * events rewrite _orderNames live. Touch uses _cardTouch and moves cards directly without
 * DoDragDrop. Every order change snapshots card positions and, where animations are on, slides
 * cards from old to new places; FinishReorder then saves the new order or restores the old one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseButtonEventHandler = System.Windows.Input.MouseButtonEventHandler;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseEventHandler = System.Windows.Input.MouseEventHandler;
using Panel = System.Windows.Controls.Panel;
using PasswordBox = System.Windows.Controls.PasswordBox;
using Point = System.Windows.Point;
using ScrollBar = System.Windows.Controls.Primitives.ScrollBar;
using Size = System.Windows.Size;
using TouchEventArgs = System.Windows.Input.TouchEventArgs;
using TouchDevice = System.Windows.Input.TouchDevice;
using Vector = System.Windows.Vector;
using ZenbeTro.Services.Layout;

namespace ZenbeTro.Pages;

/// <summary>
/// Children are never re-sorted; only _orderNames changes, and each child's index maps to the Rect
/// in _slots computed by the last measure pass.
/// </summary>
public class ControlCardsPanel : Panel
{
    public const double SideInset = 12;
    public const double TopInset = 12;
    public const double BottomInset = 15;
    public const double ColumnGap = 12;
    public const double CardSpacing = 12;
    public const double DualColumnMinimumWidth = 300;
    /// <summary>
    /// Upper bounds on the content width for one and two columns; the usable width can make the
    /// content narrower, never wider.
    /// </summary>
    public const double SingleColumnMaxWidth = 560;
    public const double DualColumnMaxWidth = 1100;

    /// <summary>
    /// Spanning cards take the full content width, sit below the columns, are never draggable and
    /// are placed after every other card whatever the saved order says.
    /// </summary>
    public static readonly DependencyProperty SpanBothProperty =
        DependencyProperty.RegisterAttached(
            "SpanBoth", typeof(bool), typeof(ControlCardsPanel),
            new FrameworkPropertyMetadata(
                false, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Among visible non-spanning cards, the last one in resolved order with this flag absorbs the
    /// gap between its column and the target height.
    /// </summary>
    public static readonly DependencyProperty FillsHeightProperty =
        DependencyProperty.RegisterAttached(
            "FillsHeight", typeof(bool), typeof(ControlCardsPanel),
            new FrameworkPropertyMetadata(
                false, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Only read by IsInsideInteractive to block gesture start, so it needs no layout metadata.
    /// </summary>
    internal static readonly DependencyProperty OwnsPointerGestureProperty =
        DependencyProperty.RegisterAttached(
            "OwnsPointerGesture", typeof(bool), typeof(ControlCardsPanel),
            new PropertyMetadata(false));

    // Data format marking drags that started in this panel.
    internal const string CardDragFormat = "ZenbeTro.ControlCardOrder";
    /// <summary>
    /// Applied to the card while a mouse or touch reorder is in progress; the previous opacity is
    /// restored when it ends.
    /// </summary>
    private const double DraggedOpacity = 0.6;

    public static bool GetSpanBoth(DependencyObject element) =>
        (bool)element.GetValue(SpanBothProperty);

    public static void SetSpanBoth(DependencyObject element, bool value) =>
        element.SetValue(SpanBothProperty, value);

    public static bool GetFillsHeight(DependencyObject element) =>
        (bool)element.GetValue(FillsHeightProperty);

    public static void SetFillsHeight(DependencyObject element, bool value) =>
        element.SetValue(FillsHeightProperty, value);

    /// <summary>
    /// Content-relative rectangles indexed like Children; collapsed children keep an empty Rect.
    /// </summary>
    private Rect[] _slots = [];
    private double _contentWidth;
    private double _contentHeight;
    /// <summary>
    /// Nonzero only in portrait layout, where the cards are centred on the host's width rather than
    /// the panel's.
    /// </summary>
    private double _centreWidth;
    /// <summary>
    /// Canonical card keys in display order, loaded once and mutated live while dragging; persisted
    /// only when a gesture commits.
    /// </summary>
    private readonly List<string> _orderNames;
    /// <summary>
    /// The factory runs at press time, so it reads the dismiss button's current Tag and yields null
    /// when there is nothing to dismiss.
    /// </summary>
    private readonly Dictionary<UIElement, System.Func<System.Action?>>
        _dismissibleCards = [];
    /// <summary>
    /// Key of the card being reordered; non-null blocks keyboard reorder and new touch gestures.
    /// </summary>
    private string? _dragging;
    private UIElement? _pressCard;
    private Point _pressPoint;
    private bool _pressCanReorder;
    private System.Action? _dismissOnRelease;
    private bool _swiping;
    private UIElement? _swipeCapture;
    private Transform? _beforeSwipeTransform;
    private TranslateTransform? _swipeTranslation;
    private double _beforeSwipeOpacity;
    private const double SwipeStartDistance = 10;
    /// <summary>
    /// Bounds the drop target had before the last move; while the pointer stays inside them no
    /// further move runs, so a card that slides under the pointer is not swapped straight back.
    /// </summary>
    private Rect? _lockedDropBounds;
    private CardTouch? _cardTouch;
    /// <summary>
    /// For each animating card, its transform before the preview and the group installed in its
    /// place, so the original can be put back.
    /// </summary>
    private readonly Dictionary<UIElement, (Transform? Original,
        TransformGroup Effective)> _reorderMotion = [];

    /// <summary>
    /// OriginalOrder stays null until the touch moves far enough; non-null means a touch reorder is
    /// running and holds the order to restore on cancel.
    /// </summary>
    private sealed record CardTouch(
        TouchDevice Device,
        UIElement Card,
        Point Origin,
        double Opacity)
    {
        internal List<string>? OriginalOrder { get; set; }
    }

    public ControlCardsPanel()
    {
        // Cards missing from this list still appear, after the listed ones, through ResolveOrder.
        _orderNames = ControlCardOrderStore.Load();
        // Required for the panel to receive DragOver and Drop while it is itself the drag source.
        AllowDrop = true;
        // Preview (tunnelling) handlers run before the card's own, so a
        // drag gesture starting inside any card is recognised no matter
        // what the card's content is.
        PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
        PreviewKeyDown += OnPreviewReorderKeyDown;
        // Registered with handledEventsToo so a mouse-up that content has already handled still
        // ends the press.
        AddHandler(Mouse.PreviewMouseUpEvent,
            new MouseButtonEventHandler(OnPreviewMouseUp), true);
        PreviewMouseMove += OnPreviewMouseMove;
        PreviewDragOver += OnPreviewDragOver;
        PreviewDrop += OnPreviewDrop;
        PreviewTouchDown += OnCardTouchDown;
        PreviewTouchMove += OnCardTouchMove;
        PreviewTouchUp += OnCardTouchUp;
        // If content or another element steals the swipe's capture, the press can no longer be
        // tracked and is abandoned.
        AddHandler(Mouse.LostMouseCaptureEvent, new MouseEventHandler(
            (_, _) =>
            {
                if (_swiping && Mouse.Captured != _swipeCapture)
                    EndPress();
            }), true);
        // Clears any gesture, capture and reorder animation so none survives the panel leaving the
        // tree.
        Unloaded += (_, _) => { FinishCardTouch(false); EndPress(); StopReorderMotion(); };
    }

    protected override void OnVisualChildrenChanged(
        DependencyObject visualAdded, DependencyObject visualRemoved)
    {
        base.OnVisualChildrenChanged(visualAdded, visualRemoved);
        // Cards must accept keyboard focus so the Alt+arrow chord reaches
        // the reorder handler.
        if (visualAdded is UIElement card && IsDraggable(card))
        {
            // SetCurrentValue sets focusability without replacing a style or binding value.
            card.SetCurrentValue(FocusableProperty, true);
            KeyboardNavigation.SetIsTabStop(card, true);
        }
    }

    /// <summary>
    /// Registers a card whose horizontal swipe hands the item tagged on its
    /// dismiss button to the owner's dismissal.
    /// </summary>
    internal void RegisterDismissibleCard<T>(
        UIElement card,
        FrameworkElement dismissButton,
        System.Action<T> dismiss)
    {
        // Dictionary.Add throws if the same card is registered twice.
        _dismissibleCards.Add(card, () => dismissButton.Tag is T shown
            ? () => dismiss(shown)
            : null);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded or NaN width counts as zero.
        var available = Finite(availableSize.Width);
        var host = FindLayoutPanel();
        bool twoColumns;
        double contentWidth;
        // Portrait controls size the cards from the layout host's dimensions.
        if (host is not null && host.PortraitLayoutActive)
        {
            twoColumns = false;
            contentWidth = ControlLayoutRules.CardWidth(
                host.LayoutWidth, host.LayoutHeight, host.LayoutDisplayHeight);
            // Remembered for ArrangeOverride, which centres on this width instead of the arranged
            // width.
            _centreWidth = host.LayoutWidth;
        }
        else
        {
            var usable = ControlLayoutRules.CardContentWidth(available);
            // The flag is true when two columns fit.
            twoColumns =
                ControlLayoutRules.TwoCardColumnsFit(usable);
            // For example a usable width of 1300 with two columns gives 1100, so each column is
            // (1100 - 12) / 2 = 544 wide.
            contentWidth = Math.Min(
                usable,
                twoColumns
                    ? DualColumnMaxWidth
                    : SingleColumnMaxWidth);
            _centreWidth = 0;
        }
        var columnWidth = twoColumns
            ? (contentWidth - ColumnGap) / 2
            : contentWidth;
        var count = Children.Count;
        var (order, columnOf) = ResolveOrder();
        var desired = new double[count];
        var column = new int[count];
        var spanning = new bool[count];
        for (var i = 0; i < count; i++)
        {
            // -1 marks spanning cards, which never get a column.
            column[i] = -1;
            spanning[i] = GetSpanBoth(Children[i]);
        }
        for (var i = 0; i < count; i++)
        {
            if (Children[i].Visibility != Visibility.Collapsed)
            {
                // Collapsed children are not measured and keep a desired height of 0, which later
                // steps treat as "skip".
                Children[i].Measure(new Size(
                    spanning[i] ? contentWidth : columnWidth,
                    double.PositiveInfinity));
                desired[i] = Children[i].DesiredSize.Height;
            }
        }
        var colHeight = new double[2];
        // Stacks heights per column with spacing only between cards that have height; heights 100
        // and 50 in one column give 100 + 12 + 50 = 162.
        foreach (var i in order.Where(idx => !spanning[idx]))
        {
            // In single-column mode every card goes to column 0, whatever column the saved order
            // assigns.
            var col = twoColumns ? columnOf[i] : 0;
            column[i] = col;
            if (desired[i] > 0)
                colHeight[col] += (colHeight[col] > 0 ? CardSpacing : 0)
                                  + desired[i];
        }
        // Single column: spanning cards sit below the column, so the
        // height left to fill excludes them.
        var spannedAbove = 0.0;
        if (!twoColumns)
        {
            // Despite the name, this totals the height of the spanning cards and the gaps before
            // them; with a column of 162 and one spanning card of 40 it is 12 + 40 = 52.
            var layer = colHeight[0];
            foreach (var i in order.Where(
                         idx => spanning[idx] && desired[idx] > 0))
            {
                var step = layer > 0 ? CardSpacing : 0;
                spannedAbove += step + desired[i];
                layer += step + desired[i];
            }
        }
        // The panel's own MinHeight minus the insets; it only matters in single-column mode.
        var minHeight = Math.Max(
            0, Finite(MinHeight) - TopInset - BottomInset);
        // Two columns level to the taller one; a single column stretches so column plus spanning
        // cards reach the minimum height.
        var columnsHeight = twoColumns
            ? Math.Max(colHeight[0], colHeight[1])
            : Math.Max(colHeight[0], minHeight - spannedAbove);

        // Later matches overwrite earlier ones, so only the last fill card in resolved order is
        // stretched.
        var fillIndex = -1;
        foreach (var i in order)
        {
            if (!spanning[i] && desired[i] > 0
                && GetFillsHeight(Children[i]))
                fillIndex = i;
        }
        // With columns of 300 and 200 and the fill card in the shorter one, the shortfall is 100
        // and its slot becomes 100 taller than it measured.
        if (fillIndex >= 0)
        {
            var col = column[fillIndex];
            var shortfall = Math.Max(0, columnsHeight - colHeight[col]);
            desired[fillIndex] += shortfall;
            colHeight[col] += shortfall;
        }
        var columnTop = new double[2];
        var slots = new Rect[count];
        foreach (var i in order)
        {
            if (spanning[i] || desired[i] <= 0)
                continue;
            var col = column[i];
            // The first card with height in a column starts at 0; each later one starts one
            // CardSpacing below the previous bottom.
            var top = columnTop[col] > 0
                ? columnTop[col] + CardSpacing
                : 0;
            var left = twoColumns ? col * (columnWidth + ColumnGap) : 0;
            slots[i] = new Rect(left, top, columnWidth, desired[i]);
            columnTop[col] = top + desired[i];
        }
        var totalHeight = twoColumns
            ? Math.Max(columnTop[0], columnTop[1])
            : columnTop[0];
        // Spanning cards stack below the taller column, in resolved order, at full content width.
        foreach (var i in order)
        {
            if (!spanning[i] || desired[i] <= 0)
                continue;
            var top = totalHeight > 0 ? totalHeight + CardSpacing : 0;
            slots[i] = new Rect(0, top, contentWidth, desired[i]);
            totalHeight = top + desired[i];
        }
        _slots = slots;
        _contentWidth = contentWidth;
        _contentHeight = totalHeight;
        // Reports the full available width, not the content width, so horizontal centring happens
        // in ArrangeOverride.
        return new Size(
            available, TopInset + totalHeight + BottomInset);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Centre the cards about the layout host's width when it restricted
        // the content width (portrait controls mode); vertically the cards
        // are centred below the top inset.
        double centre = _centreWidth > 0 ? _centreWidth : finalSize.Width;
        var left = Math.Max(0, (centre - _contentWidth) / 2);
        var cardHeight = TopInset + _contentHeight + BottomInset;
        // For a final height of 800 and content of 500, cardHeight is 527 and the cards start at
        // 12 + 136.5 = 148.5.
        var top = TopInset + Math.Max(0, (finalSize.Height - cardHeight) / 2);
        // The bound on _slots covers children added since the last measure pass.
        for (var i = 0; i < Children.Count && i < _slots.Length; i++)
        {
            var slot = _slots[i];
            Children[i].Arrange(new Rect(
                left + slot.X, top + slot.Y, slot.Width, slot.Height));
        }
        return finalSize;
    }

    /// <summary>
    /// Saved order first, then any card not yet listed follows in its
    /// original position — newly added and unreordered cards always show.
    /// </summary>
    private (int[] Order, int[] ColumnOf) ResolveOrder()
    {
        var count = Children.Count;
        var order = new List<int>(count);
        var taken = new bool[count];
        var columnOf = new int[count];
        // Saved column for each listed name; names absent from the result fall back to column 0.
        var slots = ControlCardSlots.ResolveColumns(_orderNames);
        for (var listIndex = 0; listIndex < _orderNames.Count; listIndex++)
        {
            var name = _orderNames[listIndex];
            // No break here, so every non-spanning child with this key is placed at this point of
            // the order.
            for (var i = 0; i < count; i++)
            {
                if (!taken[i] && !GetSpanBoth(Children[i])
                    && KeyOf(Children[i]) == name)
                {
                    taken[i] = true;
                    columnOf[i] = slots.GetValueOrDefault(name);
                    order.Add(i);
                }
            }
        }
        // Unlisted cards alternate columns starting from this count's parity; with five entries
        // including that key it starts at 4, so the first unlisted card goes to column 0 and the
        // next to column 1.
        var fallbackColumn = slots.Count
            - (slots.ContainsKey("SchedulerSummaryCard") ? 1 : 0);
        for (var i = 0; i < count; i++)
        {
            if (!taken[i] && !GetSpanBoth(Children[i]))
            {
                taken[i] = true;
                columnOf[i] = fallbackColumn++ % 2;
                order.Add(i);
            }
        }
        // Remaining children are the spanning ones, appended in child order.
        for (var i = 0; i < count; i++)
            if (!taken[i])
            {
                taken[i] = true;
                order.Add(i);
            }
        return (order.ToArray(), columnOf);
    }

    // Keyboard reordering with Alt+arrow: Up/Left swaps the focused card
    // with the previous visible card, Down/Right with the next one.
    private void OnPreviewReorderKeyDown(object? sender, KeyEventArgs e)
    {
        // Only the Alt modifier alone, a first key press and a card that itself holds focus
        // qualify, and never while another reorder gesture is running.
        if (_dragging is not null
            || _cardTouch is not null
            || _pressCard is not null
            || e.IsRepeat
            || System.Windows.Input.Keyboard.Modifiers != ModifierKeys.Alt
            || e.OriginalSource is not UIElement card
            || !Children.Contains(card)
            || !IsDraggable(card))
            return;
        // While Alt is held WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        int delta;
        switch (key)
        {
            case Key.Up or Key.Left:
                delta = -1;
                break;
            case Key.Down or Key.Right:
                delta = 1;
                break;
            default:
                return;
        }
        var visibleKeys = new HashSet<string>(
            from UIElement child in Children
            where child.Visibility == Visibility.Visible
                && IsDraggable(child)
            select KeyOf(child));
        // Hidden cards and cards absent from the saved list are left out, so the move skips over
        // hidden cards and an unlisted card cannot move.
        var visibleOrder = _orderNames.Where(visibleKeys.Contains).ToList();
        var name = KeyOf(card);
        var index = visibleOrder.IndexOf(name);
        var target = index + delta;
        // With visible order A, B, C and focus on B, Down targets C; swapSlots exchanges the two
        // entries so cards between them in the full list stay put.
        if (index < 0
            || target < 0
            || target >= visibleOrder.Count
            || !MoveCardTo(name, visibleOrder[target], swapSlots: true))
            return;
        // Keyboard moves are saved at once, unlike drags, which wait for a commit.
        ControlCardOrderStore.Save(_orderNames);
        // Refocuses the card after the relayout so repeated Alt+arrow presses keep moving it.
        card.Focus();
        e.Handled = true;
    }

    /// <summary>
    /// Press + drag on a card's surface starts a reorder. A press on a
    /// card's interactive content never starts a drag, so buttons,
    /// dropdowns and sliders keep their own clicks.
    /// </summary>
    private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Any earlier press is discarded, restoring a swipe's transform and releasing its capture.
        EndPress();
        if (e.OriginalSource is not DependencyObject source)
            return;
        var card = CardContaining(source);
        if (card is null || !IsDraggable(card))
            return;
        // A press on interactive content cannot start a drag, but it can still arm a swipe if the
        // card is dismissible.
        var canReorder = !IsInsideInteractive(source, card);
        var dismiss = _dismissibleCards.TryGetValue(
            card, out var dismissFactory)
            ? dismissFactory()
            : null;
        if (!canReorder && dismiss is null)
            return;
        _pressCard = card;
        _pressPoint = e.GetPosition(this);
        _pressCanReorder = canReorder;
        _dismissOnRelease = dismiss;
    }

    private void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_pressCard is null || e.ChangedButton != MouseButton.Left)
            return;
        var delta = e.GetPosition(this) - _pressPoint;
        // Dismissal requires an actual swipe and a final offset that ControlLayoutRules accepts as
        // a dismissal.
        var dismiss = _swiping
            && ControlLayoutRules.IsDismissSwipe(delta.X, delta.Y)
            ? _dismissOnRelease
            : null;
        if (_swiping)
        {
            // Stops the release from also acting as a click on the card's content.
            e.Handled = true;
        }
        else if (_dismissOnRelease is not null
                 && !_pressCanReorder
                 && Math.Max(Math.Abs(delta.X), Math.Abs(delta.Y)) >= SwipeStartDistance
                 && Mouse.Captured is DependencyObject captured
                 && CardContaining(captured) == _pressCard)
        {
            // Content inside the pressed card captured the mouse; release
            // that capture instead of letting it complete a click.
            e.Handled = true;
            Mouse.Capture(null);
        }
        // The press is ended before the owner's dismissal runs, so the card's transform and
        // opacity are restored first.
        EndPress();
        dismiss?.Invoke();
    }

    private void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        // A touch gesture owns this card; promoted mouse moves are ignored.
        if (_cardTouch is not null)
            return;
        if (_pressCard is null)
            return;
        if (e.LeftButton != MouseButtonState.Pressed || !_pressCard.IsVisible)
        {
            EndPress();
            return;
        }
        var delta = e.GetPosition(this) - _pressPoint;
        var h = Math.Abs(delta.X);
        var v = Math.Abs(delta.Y);
        // Dismissible cards treat horizontal-dominant movement of at least 10 as a swipe; a drag
        // needs the vertical distance to reach 10 and exceed the horizontal one.
        if (_dismissOnRelease is not null)
        {
            if (!_swiping
                && h >= SwipeStartDistance
                && h >= v)
            {
                BeginSwipe();
            }
            if (_swiping)
            {
                if (_swipeTranslation is not null)
                {
                    _swipeTranslation.X = delta.X;
                    // The fade grows with horizontal travel and bottoms out at 60% of the starting
                    // opacity: 50 gives 0.75, 80 or more gives 0.6.
                    _pressCard.SetCurrentValue(UIElement.OpacityProperty,
                        _beforeSwipeOpacity
                        * (1 - Math.Min(h / 200.0, 0.4)));
                }
                e.Handled = true;
                return;
            }
            if (v < SwipeStartDistance || h >= v)
                return;
        }
        else if (h < SystemParameters.MinimumHorizontalDragDistance
                 && v < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        if (!_pressCanReorder || _pressCard is null)
            return;
        var card = _pressCard;
        // DoDragDrop blocks until the drag ends, so press state is cleared before it starts.
        EndPress();
        StartDrag(card);
    }

    /// <summary>
    /// Begins a horizontal dismissal swipe: the card slides with the
    /// pointer, fading as it travels, and the next mouse-up past the
    /// dismissal distance hands the item to its owner. The card's own
    /// transform and opacity are restored when the press ends.
    /// </summary>
    private void BeginSwipe()
    {
        var card = _pressCard!;
        _beforeSwipeTransform = card.RenderTransform;
        _beforeSwipeOpacity = card.Opacity;
        _swiping = true;
        // If content inside the card already holds the mouse, that capture is reused rather than
        // taken over.
        if (Mouse.Captured is UIElement capture
            && CardContaining(capture) == card)
            _swipeCapture = capture;
        else
        {
            _swipeCapture = card;
            if (!card.CaptureMouse())
            {
                // Without mouse capture the swipe cannot be tracked.
                _swipeCapture = null;
                _swiping = false;
                return;
            }
        }
        // Where animations are disabled the card keeps its resting
        // transform; only the fade-with-travel remains.
        if (!_swiping || !SystemParameters.ClientAreaAnimation)
            return;
        _swipeTranslation = new TranslateTransform();
        card.SetCurrentValue(UIElement.RenderTransformProperty, _swipeTranslation);
    }

    private void EndPress()
    {
        // Fields are cleared before the capture is released, so the resulting LostMouseCapture
        // sees _swiping false and does not re-enter.
        var card = _pressCard;
        var hadTransform = _swipeTranslation is not null;
        var beforeTransform = _beforeSwipeTransform;
        var beforeOpacity = _beforeSwipeOpacity;
        var capture = _swipeCapture;
        _pressCard = null;
        _dismissOnRelease = null;
        _swipeTranslation = null;
        _beforeSwipeTransform = null;
        _swiping = false;
        _swipeCapture = null;
        // Transform and opacity are only touched when a swipe translation was installed, as only
        // then were they changed.
        if (hadTransform)
        {
            card!.SetCurrentValue(UIElement.RenderTransformProperty, beforeTransform);
            card.SetCurrentValue(UIElement.OpacityProperty, beforeOpacity);
        }
        if (capture?.IsMouseCaptured == true)
            capture.ReleaseMouseCapture();
    }

    private void StartDrag(UIElement card)
    {
        // Snapshot used to decide between saving and reverting after the drag.
        var before = new List<string>(_orderNames);
        var name = KeyOf(card);
        var opacity = card.Opacity;
        var result = DragDropEffects.None;
        _dragging = name;
        _lockedDropBounds = null;
        card.Opacity = DraggedOpacity;
        try
        {
            // While this call blocks, DragOver events reorder _orderNames under the pointer.
            result = DragDrop.DoDragDrop(
                this, new DataObject(CardDragFormat, name),
                DragDropEffects.Move);
        }
        finally
        {
            // Runs for completion and cancellation alike — the lifted
            // appearance never outlives the gesture.
            _dragging = null;
            _lockedDropBounds = null;
            card.Opacity = opacity;
        }
        // A drop outside every card reports None, so the live reorder is reverted.
        FinishReorder(before, result != DragDropEffects.None);
    }

    private void FinishReorder(List<string> before, bool commit)
    {
        // A drag that never moved anything neither saves nor animates.
        if (_orderNames.SequenceEqual(before))
            return;
        if (commit)
        {
            ControlCardOrderStore.Save(_orderNames);
            return;
        }
        // Positions are captured before restoring, so the cards slide back from where the drag
        // left them.
        var positions = CaptureReorderPositions();
        _orderNames.Clear();
        _orderNames.AddRange(before);
        ShowReorderPreview(positions);
    }

    /// <summary>
    /// Touch reordering: a touch on a card's surface captures the touch
    /// device, and moving past a small threshold starts the reorder.
    /// Touches on interactive content keep their ordinary taps.
    /// </summary>
    private void OnCardTouchDown(object sender, TouchEventArgs e)
    {
        // One touch gesture at a time, and none during a mouse drag.
        if (_cardTouch is not null || _dragging is not null
            || e.OriginalSource is not DependencyObject source)
            return;
        var card = CardContaining(source);
        if (card is null || !IsDraggable(card)
            || IsInsideInteractive(source, card))
            return;
        // Capturing the touch device to the card keeps its moves reaching these handlers when the
        // finger leaves the card.
        if (e.TouchDevice.Capture(card))
        {
            _cardTouch = new CardTouch(
                e.TouchDevice, card,
                e.GetTouchPoint(this).Position, card.Opacity);
            // Added with handledEventsToo and removed again in FinishCardTouch.
            card.AddHandler(UIElement.LostTouchCaptureEvent,
                new EventHandler<TouchEventArgs>(OnCardLostTouchCapture), true);
        }
    }

    private void OnCardTouchMove(object sender, TouchEventArgs e)
    {
        var touch = _cardTouch;
        if (touch?.Device != e.TouchDevice)
            return;
        if (!touch.Card.IsVisible)
        {
            FinishCardTouch(false);
            e.Handled = true;
            return;
        }
        var point = e.GetTouchPoint(this).Position;
        if (touch.OriginalOrder is null)
        {
            var delta = point - touch.Origin;
            // Under 8 device-independent units of travel the touch is still treated as a possible
            // tap.
            if (delta.Length < 8)
                return;
            // _dismissOnRelease comes from the mouse press that WPF promotes from the touch;
            // stepping back here leaves the swipe to the mouse handlers.
            if (_dismissOnRelease is not null
                && Math.Abs(delta.X) >= Math.Abs(delta.Y))
            {
                // A dismissal swipe: step back and let the pointer-drag
                // path run the slide, fade and dismissal gesture.
                FinishCardTouch(false);
                return;
            }
            // From here the touch is a reorder and OriginalOrder marks it as such.
            touch.OriginalOrder = new List<string>(_orderNames);
            _dragging = KeyOf(touch.Card);
            _lockedDropBounds = null;
            touch.Card.Opacity = DraggedOpacity;
            // Cancels the promoted mouse press so the mouse handlers cannot start their own swipe
            // or drag.
            EndPress();
            if (Mouse.Captured is DependencyObject captured
                && CardContaining(captured) == touch.Card)
                Mouse.Capture(null);
        }
        e.Handled = true;
        MoveDraggedUnderPointer(point);
    }

    private void OnCardTouchUp(object sender, TouchEventArgs e)
    {
        if (_cardTouch?.Device != e.TouchDevice)
            return;
        var reordered = _cardTouch.OriginalOrder is not null;
        if (reordered)
            e.Handled = true;
        var commit = false;
        // Hit-testing from the window root means a release outside the panel finds no card and
        // reverts the order.
        if (reordered && PresentationSource.FromVisual(this)?.RootVisual
                is UIElement root)
        {
            var hit = root.InputHitTest(
                e.GetTouchPoint(root).Position) as DependencyObject;
            var dropped = CardContaining(hit);
            commit = dropped?.Visibility == Visibility.Visible
                && IsDraggable(dropped);
        }
        FinishCardTouch(commit);
    }

    private void OnCardLostTouchCapture(object sender, TouchEventArgs e)
    {
        // Recapture to the same card is not treated as a loss.
        if (_cardTouch?.Device == e.TouchDevice
            && e.TouchDevice.Captured != _cardTouch.Card)
            FinishCardTouch(false);
    }

    private void FinishCardTouch(bool commit)
    {
        var touch = _cardTouch;
        if (touch is null)
            return;
        // Cleared before the capture release below, so the resulting LostTouchCapture finds no
        // gesture to finish.
        _cardTouch = null;
        // A new delegate from the same method and target matches the one added in OnCardTouchDown.
        touch.Card.RemoveHandler(UIElement.LostTouchCaptureEvent,
            new EventHandler<TouchEventArgs>(OnCardLostTouchCapture));
        if (touch.OriginalOrder is not null)
        {
            _dragging = null;
            _lockedDropBounds = null;
            touch.Card.Opacity = touch.Opacity;
            FinishReorder(touch.OriginalOrder, commit);
        }
        if (touch.Device.Captured == touch.Card)
            touch.Device.Capture(null);
    }

    private void OnPreviewDragOver(object sender, DragEventArgs e)
    {
        // Drags not started by this panel, or carrying other data, are refused.
        if (_dragging is null || !e.Data.GetDataPresent(CardDragFormat))
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }
        var p = e.GetPosition(this);
        // Move is shown only over a visible draggable card, which also decides the final
        // DoDragDrop result.
        e.Effects = CardAt(p) is null ? DragDropEffects.None : DragDropEffects.Move;
        e.Handled = true;
        MoveDraggedUnderPointer(p);
    }

    private void OnPreviewDrop(object sender, DragEventArgs e)
    {
        if (_dragging is null || !e.Data.GetDataPresent(CardDragFormat))
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }
        // The effect set here becomes the DoDragDrop result, so dropping off a card reverts the
        // order.
        e.Effects = CardAt(e.GetPosition(this)) is null
            ? DragDropEffects.None
            : DragDropEffects.Move;
        e.Handled = true;
    }

    private void MoveDraggedUnderPointer(Point point)
    {
        // Inside the locked bounds the pointer keeps the last move rather than triggering another.
        if (_dragging is null || (_lockedDropBounds is { } bounds && bounds.Contains(point)))
            return;
        _lockedDropBounds = null;
        var target = CardAt(point);
        var targetKey = target is null ? null : KeyOf(target);
        if (targetKey is null || targetKey == _dragging)
            return;
        // Bounds are read before the move, so the lock covers where the target was when the
        // pointer reached it.
        var targetBounds = BoundsOf(target!);
        if (MoveCardTo(_dragging, targetKey))
            _lockedDropBounds = targetBounds;
    }

    private bool MoveCardTo(
        string source, string target, bool swapSlots = false)
    {
        var from = _orderNames.IndexOf(source);
        var to = _orderNames.IndexOf(target);
        // Unknown keys or a card dropped on itself change nothing and report false.
        if (from < 0 || to < 0 || from == to)
            return false;
        var before = CaptureReorderPositions();
        // Without swapping, [A, B, C, D] moving A to C gives [B, C, A, D], and moving D to B gives
        // [A, D, B, C].
        if (swapSlots)
            (_orderNames[from], _orderNames[to]) =
                (_orderNames[to], _orderNames[from]);
        else
        {
            _orderNames.RemoveAt(from);
            _orderNames.Insert(to, source);
        }
        ShowReorderPreview(before);
        return true;
    }

    /// <summary>
    /// Null, meaning no animation, when client-area animation is off or high contrast is on;
    /// positions include any transform still animating, so an interrupted slide restarts from where
    /// the card visibly is.
    /// </summary>
    private Dictionary<UIElement, Point>? CaptureReorderPositions() =>
        !SystemParameters.ClientAreaAnimation || SystemParameters.HighContrast
            ? null
            : Children.Cast<UIElement>()
                .Where(card => card.Visibility == Visibility.Visible
                    && card.RenderSize.Width > 0)
                .ToDictionary(card => card,
                    card => card.TranslatePoint(default, this));

    private void ShowReorderPreview(
        Dictionary<UIElement, Point>? positions)
    {
        // Restores original transforms first so the new positions below are read without leftover
        // offsets.
        StopReorderMotion();
        InvalidateMeasure();
        // Forces the new layout now so TranslatePoint returns each card's new position.
        UpdateLayout();
        if (positions is null)
            return;
        foreach (var (card, before) in positions)
        {
            if (card.Visibility != Visibility.Visible
                || !Children.Contains(card))
                continue;
            var delta = before - card.TranslatePoint(default, this);
            if (delta.Length < .5)
                continue;
            var translation = new TranslateTransform();
            var original = card.RenderTransform;
            // The animated translation is added after any existing transform instead of replacing
            // it.
            var combined = new TransformGroup();
            if (original is not null)
                combined.Children.Add(original);
            combined.Children.Add(translation);
            _reorderMotion[card] = (original, combined);
            card.SetCurrentValue(UIElement.RenderTransformProperty, combined);
            var duration = new Duration(TimeSpan.FromMilliseconds(180));
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            // Each card starts offset back to its old position and eases to zero over 180 ms.
            var xAnimation = new DoubleAnimation(
                delta.X, 0, duration) { EasingFunction = ease };
            var yAnimation = new DoubleAnimation(
                delta.Y, 0, duration) { EasingFunction = ease };
            yAnimation.Completed += (_, _) =>
            {
                // Only the preview that installed this group restores the original; a newer
                // preview has already replaced the entry.
                if (_reorderMotion.TryGetValue(
                        card, out var motion)
                    && motion.Effective == combined)
                {
                    _reorderMotion.Remove(card);
                    if (card.RenderTransform == combined)
                        card.SetCurrentValue(
                            UIElement.RenderTransformProperty, original);
                }
            };
            translation.BeginAnimation(
                TranslateTransform.XProperty, xAnimation);
            translation.BeginAnimation(
                TranslateTransform.YProperty, yAnimation);
        }
    }

    private void StopReorderMotion()
    {
        // Transforms replaced by something else since the preview started are left alone.
        foreach (var (card, motion) in _reorderMotion)
            if (card.RenderTransform == motion.Effective)
                card.SetCurrentValue(UIElement.RenderTransformProperty, motion.Original);
        _reorderMotion.Clear();
    }

    private UIElement? CardContaining(DependencyObject? source)
    {
        // Walks up to the direct visual child of this panel; elements that are not Visuals, such
        // as a Hyperlink, are followed through their logical parent.
        for (var d = source; d is not null; d = ParentOf(d))
        {
            if (d is UIElement e && VisualTreeHelper.GetParent(e) == this)
                return e;
        }
        return null;
    }

    /// <summary>
    /// Marks a card-content element as a surface that owns its own press:
    /// a press within it never arms the card reorder or swipe-dismissal
    /// gestures. Interactive content elements (buttons, sliders, text
    /// boxes, links) receive the same protection without any tagging.
    /// </summary>
    internal static void SetOwnsPointerGesture(
        DependencyObject content, bool value) =>
        content.SetValue(OwnsPointerGestureProperty, value);

    private static bool IsInsideInteractive(
        DependencyObject source, UIElement card)
    {
        // Checks only elements between the pressed source and the card, stopping at the card.
        for (var d = source; d is not null && d != card; d = ParentOf(d))
        {
            // Named summary regions handle their own presses.
            if (d is FrameworkElement
                {
                    Name: "PowerStatusCard" or "ConnectionStatusCard"
                })
                return true;
            // A TextBlock counts as interactive only when it directly contains a Hyperlink inline.
            if (d.GetValue(OwnsPointerGestureProperty) is true
                || d is ButtonBase
                      or TextBoxBase
                      or ScrollBar
                      or ScrollViewer
                      or Slider
                      or Thumb
                      or PasswordBox
                      or Selector
                      or Hyperlink
                || d is TextBlock { Inlines: var inlines }
                    && inlines.OfType<Hyperlink>().Any())
                return true;
        }
        return false;
    }

    /// <summary>
    /// Unnamed elements and spanning cards can never be dragged or keyboard-moved.
    /// </summary>
    private static bool IsDraggable(UIElement card) =>
        card is FrameworkElement && NameOf(card).Length > 0 && !GetSpanBoth(card);

    private static string NameOf(DependencyObject element) =>
        (element as FrameworkElement)?.Name ?? string.Empty;

    // The key is the card's canonical name as used in the saved order.
    private static string KeyOf(DependencyObject element) =>
        ControlCardSlots.Canonical(NameOf(element));

    private UIElement? CardAt(Point p)
    {
        // Returns the first match in child order, not display order.
        foreach (UIElement child in Children)
            if (child.Visibility == Visibility.Visible
                && IsDraggable(child)
                && BoundsOf(child).Contains(p))
                return child;
        return null;
    }

    /// <summary>
    /// Uses the layout offset and RenderSize, so render transforms such as the swipe and reorder
    /// animations do not change hit results.
    /// </summary>
    private Rect BoundsOf(UIElement card) =>
        new((Point)VisualTreeHelper.GetOffset(card), card.RenderSize);

    /// <summary>
    /// Nearest ControlLayoutPanel ancestor; null when the panel is hosted elsewhere, which selects
    /// the landscape rules.
    /// </summary>
    private ControlLayoutPanel? FindLayoutPanel()
    {
        for (DependencyObject? d = VisualTreeHelper.GetParent(this);
             d is not null; d = VisualTreeHelper.GetParent(d))
            if (d is ControlLayoutPanel panel) return panel;
        return null;
    }

    private static DependencyObject? ParentOf(DependencyObject d) =>
        d is System.Windows.Media.Visual ? VisualTreeHelper.GetParent(d)
                               : LogicalTreeHelper.GetParent(d);

    /// <summary>
    /// Maps NaN and infinities to 0 so they never enter layout arithmetic.
    /// </summary>
    private static double Finite(double value) =>
        double.IsNaN(value) || double.IsInfinity(value) ? 0 : value;
}
