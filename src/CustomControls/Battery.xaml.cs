/*
 * Draws scalable battery artwork, shows a charge-level label and lets the user pick a charge limit
 * by mouse drag, wheel, keyboard or UI Automation. BatteryArtHost sizes itself from a width cap
 * and aspect ratio, then reports each arrange, and Battery.Layout redraws the green fill, thumb,
 * label and glows from that size. Input turns into a snapped previewLimit inside an edit session.
 * A drag commits on button-up, a keyboard edit commits at once, and wheel and automation edits
 * commit after the 400 ms timer. CommitPreview raises BatteryLimitSliderMoved with the new value.
 * BatteryLimit itself is only read here, and SyncPreview copies it back into the preview whenever
 * no drag or session is open.
 */
using ZenbeTro.Pages;
using ZenbeTro.Settings;
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZenbeTro.CustomControls
{
    public partial class Battery : UserControl
    {
        // Artwork coordinate space is 1556x780.
        private const double ArtWidth = 1556.0;
        private const double ArtHeight = 780.0;

        // Thumb local coordinates: 447x1512 box.
        private const double ThumbUnitsWidth = 447.0;
        private const double ThumbUnitsHeight = 1512.0;
        /// <summary>
        /// Thumb width and height as fractions of track height; the width factor also sets the hit
        /// radius in Surface_MouseLeftButtonDown.
        /// </summary>
        private const double ThumbWidthFactor = 0.285;
        private const double ThumbHeightFactor = 1.3;
        /// <summary>
        /// Fraction of track width on either side of the thumb in which a click jumps the thumb to
        /// the cursor instead of being ignored.
        /// </summary>
        private const double HitWindowFraction = 0.1;

        /// <summary>
        /// Glow scales enlarge the body path about the art center. The glow host grows by
        /// GlowPadding on every side, and the transform shifts by the same amount so the art stays
        /// aligned with the track.
        /// </summary>
        private const double GlowOuterScale = 1.06;
        private const double GlowInnerScale = 1.03;
        private const double GlowPadding = 24;

        // Fixed per-state fills.
        private static readonly SolidColorBrush LightRedFill = FrozenBrush(239, 65, 54);
        private static readonly SolidColorBrush LightGreenFill = FrozenBrush(141, 198, 63);
        private static readonly SolidColorBrush LightGlowOuter = FrozenBrush(0, 198, 63);
        private static readonly SolidColorBrush DarkRedFill = FrozenBrush(209, 86, 65);
        private static readonly SolidColorBrush DarkGreenFill = FrozenBrush(149, 195, 84);
        private static readonly SolidColorBrush DarkGlowOuter = FrozenBrush(0, 195, 84);

        /// <summary>
        /// Limits are whole percent; LimitStep is read from preferences on every access, so a
        /// changed step applies at the next input.
        /// </summary>
        internal const int MinLimit = 0;
        internal const int MaxLimit = 100;
        internal static int LimitStep => ControlUiPreferences.Instance.ChargeLimitStep;

        /// <summary>
        /// The default uint.MaxValue is above 100, so the label reads "--" until a real level is
        /// set.
        /// </summary>
        public static readonly DependencyProperty ChargeLevelProperty = DependencyProperty.Register(
            nameof(ChargeLevel),
            typeof(uint),
            typeof(Battery),
            new PropertyMetadata(uint.MaxValue, (owner, _) => ((Battery)owner).ShowChargeLevel()));

        /// <summary>
        /// SyncPreview returns early while a drag or session is open, so an outside change made
        /// mid-edit shows only after commit or cancel.
        /// </summary>
        public static readonly DependencyProperty BatteryLimitProperty = DependencyProperty.Register(
            nameof(BatteryLimit),
            typeof(uint),
            typeof(Battery),
            new PropertyMetadata(1u, (owner, _) => ((Battery)owner).SyncPreview()));

        public static readonly DependencyProperty IsDarkArtworkProperty = DependencyProperty.Register(
            nameof(IsDarkArtwork),
            typeof(bool),
            typeof(Battery),
            new PropertyMetadata(false, (owner, _) => ((Battery)owner).ApplyArtwork()));

        /// <summary>
        /// Frozen geometries and brushes are read-only, so one static instance can serve every
        /// Battery.
        /// </summary>
        private static Geometry Freeze(Geometry geometry)
        {
            geometry.Freeze();
            return geometry;
        }

        private static SolidColorBrush FrozenBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }


        /// <summary>
        /// The body path is shared by the red, green and glow shapes and also clips the thumb
        /// layer.
        /// </summary>
        private static readonly Geometry BodyGeometry = Freeze(Geometry.Parse(
            "M 215,5 L 1230,5 C 1340,5 1446,85 1446,205 L 1446,245 L 1553,245 L 1553,545 L 1446,545 L 1446,580 C 1446,690 1340,776 1230,776 L 215,776 C 105,776 5,690 5,580 L 5,205 C 5,95 105,5 215,5 Z"));

        private static readonly Geometry BoltGeometry = Freeze(Geometry.Parse(
            "M 443,170 L 769,303 L 806,527 L 543,450 L 577,643 L 70,377 L 441,465 Z"));

        private static readonly Geometry ThumbGeometry = Freeze(Geometry.Parse(
            "M 215,0 L 440,0 L 334,743 L 362,743 L 362,687 L 447,772 L 362,857 L 362,800 L 326,800 L 215,1512 L 5,1512 L 108,800 L 84,800 L 84,857 L 0,772 L 84,687 L 84,743 L 117,743 Z"));

        /// <summary>
        /// Restarted on each wheel, keyboard or automation step, so the commit fires 400 ms after
        /// the last one.
        /// </summary>
        private readonly DispatcherTimer commitTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        private readonly BatteryWheelSession wheelSession = new BatteryWheelSession();
        /// <summary>
        /// True from a successful mouse capture until EndDrag or CancelPreview; while set, wheel,
        /// automation and SyncPreview are ignored.
        /// </summary>
        private bool pointerEditing;
        /// <summary>
        /// Open between BeginEditSession and CommitPreview or CancelPreview, so
        /// BatteryLimitEditBegan fires once per edit however many steps it takes.
        /// </summary>
        private bool editSessionOpen;
        private int previewLimit;
        /// <summary>
        /// Unsnapped drag position used for drawing; previewLimit holds the snapped value reported
        /// in events.
        /// </summary>
        private double? pointerFraction;
        /// <summary>
        /// Offset, as a fraction of width, between the click point and the thumb center, kept for
        /// the whole drag.
        /// </summary>
        private double grabFraction;
        private bool lastInputWasKeyboard;
        private Size trackSize;
        private Window hostWindow;

        /// <summary>
        /// The constructor calls ShowChargeLevel and ApplyArtwork itself because property callbacks
        /// do not fire for default values, and those methods return early until the named parts
        /// exist.
        /// </summary>
        public Battery()
        {
            InitializeComponent();
            DataContext = this;
            Host.Arranged += OnHostArranged;
            ShowChargeLevel();

            RedBody.Data = BodyGeometry;
            GreenBody.Data = BodyGeometry;
            GlowOuter.Data = BodyGeometry;
            GlowInner.Data = BodyGeometry;
            BoltShape.Data = BoltGeometry;
            ThumbShape.Data = ThumbGeometry;
            ThumbLayer.Clip = BodyGeometry;
            ApplyArtwork();

            commitTimer.Tick += (_, _) => CommitPreview();
            Loaded += OnControlLoaded;
            Unloaded += OnControlUnloaded;
            // Disabling mid-edit ends the edit without committing and releases any mouse capture.
            IsEnabledChanged += (_, _) =>
            {
                if (!IsEnabled)
                    CancelPreview();
            };
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new BatteryAutomationPeer(this);

        public event Action<uint> BatteryLimitSliderMoved;
        public event Action BatteryLimitEditBegan;
        public event Action BatteryLimitEditCanceled;
        public event Action BatteryLimitPointerUnchanged;

        // Non-null while a preview tick is shown, null once released or canceled.
        public event Action<int?> BatteryLimitPreviewChanged;

        public uint ChargeLevel
        {
            get => (uint)GetValue(ChargeLevelProperty);
            set => SetValue(ChargeLevelProperty, value);
        }

        public uint BatteryLimit
        {
            get => (uint)GetValue(BatteryLimitProperty);
            set => SetValue(BatteryLimitProperty, value);
        }

        public bool IsDarkArtwork
        {
            get => (bool)GetValue(IsDarkArtworkProperty);
            set => SetValue(IsDarkArtworkProperty, value);
        }

        /// <summary>
        /// For example, 57 shows "57%", while 101 or the default shows "--".
        /// </summary>
        private void ShowChargeLevel()
        {
            if (SocText == null) return;
            uint level = ChargeLevel;
            SocText.Text = level <= 100 ? $"{level}%" : "--";
        }

        public static double ArtAspectWidthOverHeight => ArtWidth / ArtHeight;

        public double TrackAspectWidthOverHeight
        {
            get => Host.AspectWidthOverHeight;
            // An unchanged ratio is skipped; otherwise the host must remeasure to recompute its
            // height from the new ratio.
            set
            {
                if (Host.AspectWidthOverHeight == value) return;
                Host.AspectWidthOverHeight = value;
                Host.InvalidateMeasure();
            }
        }

        private void OnHostArranged(Size size)
        {
            trackSize = size;
            Layout();
        }

        /// <summary>
        /// Example: a 312x156 track gives scale min(0.2005, 0.2) = 0.2, ox 0.4 and oy 0, so the
        /// 1556x780 art fills 311.2x156 and is centered horizontally.
        /// </summary>
        private void Layout()
        {
            double w = trackSize.Width;
            double h = trackSize.Height;
            if (w <= 0 || h <= 0) return;

            double scale = Math.Min(w / ArtWidth, h / ArtHeight);
            double ox = (w - ArtWidth * scale) / 2;
            double oy = (h - ArtHeight * scale) / 2;
            ArtTransform.Matrix = new Matrix(scale, 0, 0, scale, ox, oy);

            // The split is found in track pixels and then converted to art x. With preview 50,
            // splitX is 156 and jointX is (156 - 0.4) / 0.2 = 778, so the green clip covers half
            // the body.
            double splitX = DisplayFraction * w;
            double jointY = 390;
            double jointX = (splitX - ox) / scale;
            GreenClip.Rect = new Rect(0, 0, Math.Max(0, jointX), ArtHeight);

            // Thumb sizes are divided by scale to put them in art units. At h 156 and scale 0.2,
            // width is 222.3 and height 1014. The uniform scale min(0.497, 0.671) sets X, while Y
            // stretches to the full height.
            double capDeviceW = ThumbWidthFactor * h / scale;
            double capDeviceH = ThumbHeightFactor * h / scale;
            double thumbScale = Math.Min(capDeviceW / ThumbUnitsWidth, capDeviceH / ThumbUnitsHeight);
            ThumbScale.ScaleX = thumbScale;
            ThumbScale.ScaleY = capDeviceH / ThumbUnitsHeight;
            // 223.5 is half of ThumbUnitsWidth, so the thumb centers on jointX. Its height of 1014
            // exceeds the art height of 780, so it overhangs top and bottom and the body clip
            // trims it.
            ThumbMove.X = jointX - 223.5 * thumbScale;
            ThumbMove.Y = jointY - capDeviceH / 2d;

            // The label box and font are sized from the track in pixels, not from the art scale.
            double stackW = 0.29 * w;
            double stackH = 0.38 * h;
            Canvas.SetLeft(SocLabelBox, 0.25 * w);
            Canvas.SetTop(SocLabelBox, 0.29 * h);
            SocLabelBox.Width = stackW;
            SocLabelBox.Height = stackH;
            SocText.FontSize = Math.Min(stackW, stackH) * 0.28;
            Surface.Width = w;
            Surface.Height = h;
            FocusRing.Width = w;
            FocusRing.Height = h;

            PlaceGlow(GlowOuterHost, GlowOuterTransform, GlowOuterScale, scale, ox, oy, w, h);
            PlaceGlow(GlowInnerHost, GlowInnerTransform, GlowInnerScale, scale, ox, oy, w, h);
        }

        // Scales the glow about the art center inside a padded host.
        private static void PlaceGlow(Canvas glowHost, MatrixTransform glowTransform, double scale,
            double s, double offsetX, double offsetY, double w, double h)
        {
            // Scaling about the center keeps it fixed: s*scale*cx plus the offset term equals s*cx
            // + offsetX, so the center lands where the unscaled art puts it, plus the padding.
            const double cx = 778;   // art center x
            const double cy = 390;   // art center y
            glowTransform.Matrix = new Matrix(s * scale, 0, 0, s * scale,
                offsetX + s * cx * (1 - scale) + GlowPadding,
                offsetY + s * cy * (1 - scale) + GlowPadding);
            glowHost.Width = w + 2 * GlowPadding;
            glowHost.Height = h + 2 * GlowPadding;
        }

        // A live drag wins the displayed fraction; otherwise the preview limit is shown.
        private double DisplayFraction => pointerFraction ?? FractionFor(previewLimit);
        /// <summary>
        /// For example, 50 gives 0.5, while 120 and -5 clamp to 1 and 0.
        /// </summary>
        private static double FractionFor(int value) => Math.Clamp(value / 100d, 0, 1);

        /// <summary>
        /// The foreground and label colors invert with the artwork so the thumb, bolt and text
        /// contrast with the fills.
        /// </summary>
        private void ApplyArtwork()
        {
            if (ThumbShape == null || BoltShape == null || SocText == null || GlowOuter == null || LabelShadow == null)
                return;
            Brush foreground = IsDarkArtwork ? Brushes.Black : Brushes.White;
            ThumbShape.Fill = foreground;
            BoltShape.Fill = foreground;
            SocText.Foreground = IsDarkArtwork ? Brushes.White : Brushes.Black;
            RedBody.Fill = IsDarkArtwork ? DarkRedFill : LightRedFill;
            GreenBody.Fill = IsDarkArtwork ? DarkGreenFill : LightGreenFill;
            GlowOuter.Fill = IsDarkArtwork ? DarkGlowOuter : LightGlowOuter;
            GlowInner.Fill = IsDarkArtwork ? DarkGreenFill : LightGreenFill;
            LabelShadow.Opacity = IsDarkArtwork ? 0.1 : 0.30;
        }

        private void Surface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Focus and the keyboard-flag reset happen before the enabled and size checks, so any
            // click hides the focus ring.
            Focus();
            lastInputWasKeyboard = false;
            UpdateFocusRing();
            double w = trackSize.Width;
            if (!IsEnabled || w <= 0 || e.ChangedButton != MouseButton.Left) return;

            // Forgiving grab: on the lit thumb -> direct grab; in the 10%
            // window around it -> jump; anywhere else -> no capture.
            Point p = e.GetPosition(Surface);
            // Example: w 312, h 156, preview 50 puts the thumb at 156 and r at 22.23. A click at
            // 170 grabs with dx 14 and no jump. A click at 180 is inside 31.2, so the thumb jumps.
            // A click at 200 is ignored.
            double dx = p.X - FractionFor(previewLimit) * w;
            double r = trackSize.Height * ThumbWidthFactor / 2d;
            double grab;
            if (Math.Abs(dx) <= r)
                grab = dx;
            else if (Math.Abs(dx) <= w * HitWindowFraction)
                grab = 0;
            else
                return;

            grabFraction = grab / w;
            // The session opens before capture; if capture then fails, CancelPreview closes it and
            // raises the canceled event.
            if (!BeginEditSession())
                return;
            if (!Surface.CaptureMouse())
            {
                CancelPreview();
                return;
            }

            pointerEditing = true;
            // A wheel edit still pending joins this drag's session instead of committing mid-drag.
            commitTimer.Stop();
            UpdateDrag(p.X, w);
            e.Handled = true;
        }

        private void Surface_MouseMove(object sender, MouseEventArgs e)
        {
            if (!pointerEditing)
                return;
            // The button was released without a button-up reaching the surface.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                FinishDrag(e.GetPosition(Surface).X);
                return;
            }

            UpdateDrag(e.GetPosition(Surface).X, trackSize.Width);
        }

        private void Surface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!pointerEditing)
                return;

            FinishDrag(e.GetPosition(Surface).X);
            e.Handled = true;
        }

        /// <summary>
        /// EndDrag must clear pointerEditing before the commit, or SyncPreview inside CommitPreview
        /// would return early. The true flag selects the unchanged-drag event.
        /// </summary>
        private void FinishDrag(double x)
        {
            UpdateDrag(x, trackSize.Width);
            EndDrag();
            CommitPreview(true);
        }

        /// <summary>
        /// EndDrag clears pointerEditing before releasing capture, so only an outside capture loss
        /// lands here and cancels.
        /// </summary>
        private void Surface_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (pointerEditing)
                CancelPreview();
        }

        /// <summary>
        /// Example: x 170, w 312 and grabFraction 14/312 give 0.5, keeping the thumb under the
        /// original grab point. The fraction is then scaled to 0..100 and snapped.
        /// </summary>
        private void UpdateDrag(double x, double w)
        {
            if (w <= 0) return;
            // mouse minus grab keeps the head under its grab point.
            double fraction = Math.Clamp(x / w - grabFraction, 0, 1);
            pointerFraction = fraction;
            // The snapped preview tick follows the drag too.
            int snapped = ChargeLimitStepRules.Snap(MinLimit + fraction * (MaxLimit - MinLimit), LimitStep, MinLimit, MaxLimit);
            int previous = previewLimit;
            previewLimit = snapped;
            Layout();
            RaiseAutomationValue(previous, snapped);
            BatteryLimitPreviewChanged?.Invoke(snapped);
        }

        private void EndDrag()
        {
            pointerEditing = false;
            pointerFraction = null;
            if (Surface.IsMouseCaptured)
                Surface.ReleaseMouseCapture();
        }

        /// <summary>
        /// Each detent from the wheel session moves one step. During a drag the wheel is swallowed
        /// but does nothing.
        /// </summary>
        private void Surface_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!pointerEditing)
            {
                int detents = wheelSession.AddDelta(e.Delta);
                if (detents != 0)
                    SetPreviewFromInput(previewLimit + detents * LimitStep);
            }
            e.Handled = true;
        }

        // Arrow keys move by the configured step, Page keys by 10 and Home/End
        // jump to the bounds; keyboard edits commit at once.
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled)
                return;
            // While dragging, only Escape acts, and it cancels the drag.
            if (pointerEditing)
            {
                if (e.Key == Key.Escape)
                {
                    CancelPreview();
                    e.Handled = true;
                }
                return;
            }
            if (!IsEnabled)
                return;

            int? value = e.Key switch
            {
                Key.Left or Key.Down => previewLimit - LimitStep,
                Key.Right or Key.Up => previewLimit + LimitStep,
                Key.PageDown => previewLimit - 10,
                Key.PageUp => previewLimit + 10,
                Key.Home => MinLimit,
                Key.End => MaxLimit,
                _ => null,
            };
            if (value == null)
                return;
            lastInputWasKeyboard = true;
            UpdateFocusRing();
            SetPreviewFromInput(value.Value);
            // The flush commits the step just made, and any earlier wheel edit still waiting,
            // instead of waiting for the timer.
            FlushPendingLimitEdit();
            e.Handled = true;
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            UpdateFocusRing();
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            UpdateFocusRing();
            // Losing focus mid-drag cancels the drag.
            if (pointerEditing)
                CancelPreview();
        }

        private void UpdateFocusRing()
        {
            // The ring shows only for keyboard focus reached or used by keys; a mouse click hides
            // it.
            FocusRing.Visibility = IsKeyboardFocused && lastInputWasKeyboard ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A value that snaps to the current preview changes nothing and opens no session.
        /// Otherwise the timer restarts, except during a drag, where button-up commits.
        /// </summary>
        private void SetPreviewFromInput(int value)
        {
            int snapped = ChargeLimitStepRules.Snap(value, LimitStep, MinLimit, MaxLimit);
            if (snapped == previewLimit)
                return;
            if (!BeginEditSession())
                return;

            int previous = previewLimit;
            previewLimit = snapped;
            Layout();
            RaiseAutomationValue(previous, snapped);
            BatteryLimitPreviewChanged?.Invoke(snapped);
            if (!IsLoaded || pointerEditing)
                return;

            commitTimer.Stop();
            commitTimer.Start();
        }

        /// <summary>
        /// It returns the field, not true, because a BatteryLimitEditBegan handler that calls
        /// CancelLimitEdit closes the session again, and callers then abort.
        /// </summary>
        private bool BeginEditSession()
        {
            if (editSessionOpen)
                return true;
            // An unloaded or disabled track cannot open a session.
            if (!IsLoaded || !IsEnabled)
                return false;

            editSessionOpen = true;
            BatteryLimitEditBegan?.Invoke();
            return editSessionOpen;
        }

        // Cancels any edit; nothing commits.
        internal void CancelLimitEdit() => CancelPreview();

        internal bool IsPointerEditing => pointerEditing;
        /// <summary>
        /// True only for wheel, keyboard or automation edits waiting on the timer, never during a
        /// drag.
        /// </summary>
        internal bool HasPendingLimitEdit => editSessionOpen && commitTimer.IsEnabled && !pointerEditing;

        // Commits a wheel or keyboard edit that is still waiting on the commit timer.
        internal void FlushPendingLimitEdit()
        {
            if (HasPendingLimitEdit)
                CommitPreview();
        }

        /// <summary>
        /// Example: BatteryLimit 80 and preview 60 raise SliderMoved(60). If the handler has not
        /// updated BatteryLimit when it returns, SyncPreview shows 80 again. Equal values after a
        /// drag raise PointerUnchanged, and other open sessions raise canceled.
        /// </summary>
        private void CommitPreview(bool completedPointer = false)
        {
            commitTimer.Stop();
            bool sessionOpen = editSessionOpen;
            // The session closes before SyncPreview, which returns early while it is open.
            editSessionOpen = false;
            wheelSession.Reset();

            uint limit = (uint)previewLimit;
            if (IsEnabled && limit != BatteryLimit)
            {
                BatteryLimitSliderMoved?.Invoke(limit);
            }
            else if (sessionOpen && IsEnabled && completedPointer)
            {
                // The drag ended without changing the limit.
                BatteryLimitPointerUnchanged?.Invoke();
            }
            else if (sessionOpen)
            {
                // Equal values or a disabled track: only the session ends.
                BatteryLimitEditCanceled?.Invoke();
            }
            SyncPreview();
            BatteryLimitPreviewChanged?.Invoke(null);
        }

        /// <summary>
        /// The state is cleared first so SyncPreview can restore BatteryLimit; Surface is
        /// null-checked because this can run before its parts exist.
        /// </summary>
        private void CancelPreview()
        {
            commitTimer.Stop();
            pointerEditing = false;
            pointerFraction = null;
            if (Surface != null && Surface.IsMouseCaptured)
                Surface.ReleaseMouseCapture();
            bool sessionOpen = editSessionOpen;
            editSessionOpen = false;
            wheelSession.Reset();
            SyncPreview();
            if (sessionOpen)
                BatteryLimitEditCanceled?.Invoke();
            BatteryLimitPreviewChanged?.Invoke(null);
        }

        private void SyncPreview()
        {
            if (Host == null || pointerEditing || editSessionOpen)
                return;
            // For example, a BatteryLimit of 150 shows as 100, and the default of 1 shows as 1.
            int limit = Math.Clamp((int)BatteryLimit, MinLimit, MaxLimit);
            int previous = previewLimit;
            previewLimit = limit;
            Layout();
            RaiseAutomationValue(previous, limit);
        }

        private void OnControlLoaded(object sender, RoutedEventArgs e)
        {
            // Deactivating the window cancels any edit; loading also matters because sessions need
            // IsLoaded.
            hostWindow = Window.GetWindow(this);
            if (hostWindow != null)
                hostWindow.Deactivated += OnHostWindowDeactivated;
            SyncPreview();
        }

        private void OnControlUnloaded(object sender, RoutedEventArgs e)
        {
            if (hostWindow != null)
            {
                hostWindow.Deactivated -= OnHostWindowDeactivated;
                hostWindow = null;
            }
            // Unloading cancels any edit; the window handler is detached so it does not outlive
            // the control's load.
            CancelPreview();
        }

        private void OnHostWindowDeactivated(object sender, EventArgs e) => CancelPreview();

        internal int PreviewLimit => previewLimit;

        // A disabled control rejects automation; an enabled one snaps the value to its step.
        internal void SetLimitFromAutomation(double value)
        {
            if (!IsEnabled) throw new ElementNotEnabledException();
            // A live drag owns the control; automation updates are ignored.
            if (pointerEditing) return;
            SetPreviewFromInput((int)Math.Round(value, MidpointRounding.AwayFromZero));
        }

        private void RaiseAutomationValue(int previous, int current)
        {
            // Events are skipped when the value is unchanged or no automation client listens.
            if (previous == current || !AutomationPeer.ListenerExists(AutomationEvents.PropertyChanged))
                return;
            UIElementAutomationPeer.FromElement(this)
                ?.RaisePropertyChangedEvent(RangeValuePatternIdentifiers.ValueProperty, (double)previous, (double)current);
        }
    }

    internal sealed class BatteryAutomationPeer : FrameworkElementAutomationPeer, IRangeValueProvider
    {
        private readonly Battery batteryControl;

        public BatteryAutomationPeer(Battery owner) : base(owner) => batteryControl = owner;

        protected override string GetClassNameCore() => "Battery";

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Slider;

        public override object GetPattern(PatternInterface patternInterface)
            => patternInterface == PatternInterface.RangeValue ? this : base.GetPattern(patternInterface);

        public bool IsReadOnly => false;
        /// <summary>
        /// Value is the preview, so clients see edits before they commit. SmallChange and
        /// LargeChange match the arrow-key and Page-key steps.
        /// </summary>
        public double Value => batteryControl.PreviewLimit;
        public double Minimum => Battery.MinLimit;
        public double Maximum => Battery.MaxLimit;
        public double LargeChange => 10;
        public double SmallChange => Battery.LimitStep;

        public void SetValue(double value) => batteryControl.SetLimitFromAutomation(value);
    }

    // Canvas that sizes itself from a width cap and an aspect ratio and reports each arrange.
    public sealed class BatteryArtHost : Canvas
    {
        public double MaxTrackWidth { get; set; } = 290;
        public double AspectWidthOverHeight { get; set; } = 1.6;
        public double MinTrackHeight { get; set; } = 120;

        public event Action<Size> Arranged;

        /// <summary>
        /// Example: an available width of 400 gives 290x181.25. A width of 150 gives 150x120,
        /// because the height minimum wins over the ratio. An infinite width uses 290.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            double width = double.IsInfinity(availableSize.Width) || double.IsNaN(availableSize.Width)
                ? MaxTrackWidth
                : Math.Min(availableSize.Width, MaxTrackWidth);
            width = Math.Max(0, width);
            double height = Math.Max(width / AspectWidthOverHeight, MinTrackHeight);
            Size desired = new Size(width, height);
            base.MeasureOverride(desired);
            return desired;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Every arrange reports its final size, which drives Battery.Layout.
            base.ArrangeOverride(finalSize);
            Arranged?.Invoke(finalSize);
            return finalSize;
        }
    }
}
