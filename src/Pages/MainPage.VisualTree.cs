/*
 * Builds the Control page's visual tree in code and reacts to engine events that change what the
 * page shows. InitializeComponent nests a header and a layout panel holding two areas: a pane with
 * the charge-limit buttons and the battery ring, and a scrolling panel of cards. Each card is a
 * Border or Button whose Name comes from ControlCardSlots, with its click, key, mouse and touch
 * handlers attached as it is built. Several text blocks and the battery limit bind with Source =
 * this, so they update only when the page raises PropertyChanged for those names. The engine
 * handlers at the end move UI work onto the dispatcher and log failures instead of rethrowing
 * them.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using AppPage = System.Windows.Controls.Page;
using AppPoint = System.Windows.Point;
using AppWindow = System.Windows.Window;
using Ellipse = System.Windows.Shapes.Ellipse;
using Path = System.IO.Path;
using ShapePath = System.Windows.Shapes.Path;

using ZenbeTro.Extensions;
using ZenbeTro.Helpers;

namespace ZenbeTro.Pages
{
    public partial class MainPage : AppPage, INotifyPropertyChanged
    {
        private static readonly string[] CompactCardDefaults =
        {
            "temperature",
            "power",
            "soundAlarm",
            "connection"
        };

        /// <summary>
        /// The text uses \n line breaks, so whatever displays it must allow multi-line text.
        /// </summary>
        private static readonly string NotConnectedWarning =
            "No Sysanix device is connected.\n\n" +
            "To connect:\n" +
            "1. Plug your Sysanix into a USB port\n" +
            "2. Go to the Scan tab and wait for the device to appear\n" +
            "3. The app will automatically connect and bring you here\n\n" +
            "You can then adjust charging settings.";

        private static readonly TimeSpan ChargeActionMaxWait = TimeSpan.FromMilliseconds(1500);

        /// <summary>
        /// As a record struct it compares all four members, so two links with the same engines and
        /// address but different generations are not equal.
        /// </summary>
        private readonly record struct HardwareWarningLink(
            ControlEngine Engine,
            BluetoothEngine Bluetooth,
            ulong Address,
            long Generation);

        /// <summary>
        /// Value equality here covers the limit capture, the manual-switch binding and the expected
        /// limit together.
        /// </summary>
        private readonly record struct ManualLimitPromptCapture(
            ConnectedLimitCapture Limit,
            Engines.ManualSwitch.ManualSwitchBinding Manual,
            int ExpectedLimit);

        private readonly partial record struct DeviceBinding(object Engine, ulong Address);

        /// <summary>
        /// Each of these fields is assigned once in InitializeComponent and stays null until it has
        /// run.
        /// </summary>
        private ZenbeTro.CustomControls.PageHeader ControlHeader;
        private ControlLayoutPanel ControlLayout;
        private Grid ControlPane;
        private TextBlock SwipeHintText;
        private Grid QuickControlsRow;
        private ScaleTransform QuickControlsScale;
        private TranslateTransform QuickControlsShift;
        private Button ChargeLimitMinusButton;
        private TextBlock ChargeLimitValueText;
        private Button ChargeLimitPlusButton;
        private Viewbox BatteryViewbox;
        private TranslateTransform BatteryShift;
        private ZenbeTro.CustomControls.Battery BatteryComponent;
        private ScrollViewer CardsScroll;
        private ControlCardsPanel CardsPanel;
        private Border hardwareModeWarning;
        private Button HardwareModeWarningDismissButton;
        private Border SchedulerInfoCard;
        private Button SchedulerNoticeOpenButton;
        private Ellipse SchedulerNoticeRing;
        private ScaleTransform SchedulerNoticeScale;
        private Ellipse SchedulerNoticeDisc;
        private TextBlock SchedulerNoticeIcon;
        private TextBlock SchedulerInfoLabel;
        private Button SchedulerInfoCloseButton;
        private Border SchedulerResumeCard;
        private Ellipse SchedulerResumeRing;
        private ScaleTransform SchedulerResumeScale;
        private StackPanel SchedulerResumeTextPanel;
        private TextBlock SchedulerResumeSubtitle;
        private Button SchedulerResumeButton;
        private Button SchedulerResumeDismissButton;
        private Border ChargingStatusCard;
        private Ellipse ChargingStatusRing;
        private Ellipse ChargingStatusDisc;
        private TextBlock ChargingStatusGlyph;
        private TextBlock ChargingStatusLabel;
        private Grid ChargingStatusSlides;
        private TextBlock ChargingStatusSubtitle;
        private TextBlock ChargingStatusCountdown;
        private Button ChargingStatusHistoryButton;
        private TextBlock ChargingStatusScheduleArrow;
        private Button FleetCard;
        private TextBlock FleetCardStatus;
        private Button SchedulerSummaryCard;
        private TextBlock SchedulerSummaryText;
        private Border manualSwitch;
        private Button ManualSwitchHeaderButton;
        private TextBlock ManualSwitchBulb;
        private TextBlock ManualSwitchLitBulb;
        private Border ManualSwitchStateBadge;
        private TextBlock ManualSwitchStatusText;
        private Grid ManualSwitchPowerRow;
        private Button ManualSwitchOffButton;
        private Button ManualSwitchOnButton;
        private TextBlock ManualSwitchMessageText;
        private Grid CompactStatusRow;
        private ColumnDefinition CompactGapColumn;
        private ColumnDefinition CompactConnectionColumn;
        private RowDefinition CompactSecondRow;
        private Border PowerStatusCard;
        private TranslateTransform CompactPowerMotion;
        private StackPanel PowerTileContent;
        private Ellipse PowerBadge;
        private ShapePath PowerCardIcon;
        private TextBlock PowerCardTitle;
        private TextBlock PowerCardValue;
        private TextBlock PowerCardSubtitle;
        private StackPanel SoundAlarmTileContent;
        private Ellipse SoundAlarmTileBadge;
        private ShapePath SoundAlarmTileIcon;
        private TextBlock SoundAlarmTileTitle;
        private TextBlock SoundAlarmTileSubtitle;
        private Border ConnectionStatusCard;
        private TranslateTransform CompactConnectionMotion;
        private Ellipse ConnectionBadge;
        private ShapePath ConnectionCardIcon;
        private TextBlock ConnectionCardValue;
        private TextBlock ConnectionCardSubtitle;
        private Border AllowedChargeDropControl;
        private Button AllowedChargeDropMinusButton;
        private TextBlock AllowedChargeDropValueText;
        private Button AllowedChargeDropPlusButton;
        private Button AllowedChargeDropResetButton;
        private Button carPlayMode;
        private ShapePath PassthroughGlyph;
        private TextBlock PassthroughSubtitleText;
        private Border PassthroughStatusPill;
        private TextBlock PassthroughStatusText;
        private ControlDidYouKnowCard DidYouKnowCard;

        /// <summary>
        /// Must run before any field above is read, and it assigns Content only at the end, so
        /// nothing shows until the whole tree is built. The root grid puts the header in an Auto
        /// row and gives the rest of the height to the layout panel. Cards are added to CardsPanel
        /// in a fixed order, which sets their default order among its children. The compact row
        /// starts with a zero-height second row and an 8-pixel gap column, which its SizeChanged
        /// handler can change later.
        /// </summary>
        public void InitializeComponent()
        {
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            ControlHeader = new ZenbeTro.CustomControls.PageHeader { Title = "Control" };
            // Ten taps on the header open the diagnostics panel.
            ControlHeader.MouseLeftButtonDown += ControlHeader_MouseLeftButtonDown;
            ControlHeader.MouseLeftButtonUp += ControlHeader_MouseLeftButtonUp;
            ControlHeader.MouseLeave += ControlHeader_MouseLeave;
            AddToGrid(root, ControlHeader, 0, 0);

            ControlLayout = new ControlLayoutPanel();
            AddToGrid(root, ControlLayout, 1, 0);

            // Quick controls and battery pane
            ControlPane = new Grid();
            ControlPane.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ControlPane.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ControlPane.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            ControlLayout.Children.Add(ControlPane);

            SwipeHintText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, Text = "Drag the battery ring to set the charge limit" };
            AddToGrid(ControlPane, SwipeHintText, 0, 0);

            QuickControlsScale = new ScaleTransform();
            QuickControlsShift = new TranslateTransform();
            var quickTransforms = new TransformGroup();
            quickTransforms.Children.Add(QuickControlsScale);
            quickTransforms.Children.Add(QuickControlsShift);
            QuickControlsRow = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                RenderTransformOrigin = new AppPoint(0.5, 0.5),
                RenderTransform = quickTransforms
            };
            AddColumns(QuickControlsRow, GridLength.Auto, GridLength.Auto, GridLength.Auto);
            AddToGrid(ControlPane, QuickControlsRow, 1, 0);

            ChargeLimitMinusButton = new Button { Content = "-" };
            ChargeLimitMinusButton.Click += ChargeLimitMinus_Click;
            AddToGrid(QuickControlsRow, ChargeLimitMinusButton, 0, 0);

            ChargeLimitValueText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
            ChargeLimitValueText.SetBinding(TextBlock.TextProperty, new Binding(nameof(ChargeLimitText)) { Source = this });
            AddToGrid(QuickControlsRow, ChargeLimitValueText, 0, 1);

            ChargeLimitPlusButton = new Button { Content = "+" };
            ChargeLimitPlusButton.Click += ChargeLimitPlus_Click;
            AddToGrid(QuickControlsRow, ChargeLimitPlusButton, 0, 2);

            BatteryShift = new TranslateTransform();
            BatteryComponent = new ZenbeTro.CustomControls.Battery();
            // The battery sets its own DataContext, so the limit binds to this page directly.
            BatteryComponent.SetBinding(ZenbeTro.CustomControls.Battery.BatteryLimitProperty,
                new Binding(nameof(BatteryChargeLimit)) { Source = this });
            BatteryComponent.BatteryLimitSliderMoved += OnBatteryLimitSliderMoved;
            var batteryHealthItem = new MenuItem { Header = "Battery health" };
            batteryHealthItem.Click += OnBatteryHealthMenuItem_Click;
            var batteryDetailsItem = new MenuItem { Header = "Battery details" };
            batteryDetailsItem.Click += OnBatteryDetailsMenuItem_Click;
            var batteryMenu = new ContextMenu();
            batteryMenu.Items.Add(batteryHealthItem);
            batteryMenu.Items.Add(batteryDetailsItem);
            BatteryComponent.ContextMenu = batteryMenu;
            BatteryViewbox = new Viewbox
            {
                RenderTransform = BatteryShift,
                Child = BatteryComponent
            };
            AddToGrid(ControlPane, BatteryViewbox, 2, 0);

            // Cards
            CardsPanel = new ControlCardsPanel();
            CardsScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = CardsPanel
            };
            ControlLayout.Children.Add(CardsScroll);

            HardwareModeWarningDismissButton = new Button { Content = "Dismiss", HorizontalAlignment = HorizontalAlignment.Right };
            HardwareModeWarningDismissButton.Click += HardwareModeWarningDismissButton_Click;
            hardwareModeWarning = new Border
            {
                Name = ControlCardSlots.HardwareWarning,
                Visibility = Visibility.Collapsed,
                Child = HardwareModeWarningDismissButton
            };
            CardsPanel.Children.Add(hardwareModeWarning);

            // Scheduler notice card
            SchedulerNoticeScale = new ScaleTransform();
            SchedulerNoticeRing = new Ellipse
            {
                RenderTransformOrigin = new AppPoint(0.5, 0.5),
                RenderTransform = SchedulerNoticeScale
            };
            SchedulerNoticeDisc = new Ellipse();
            SchedulerNoticeIcon = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var schedulerNoticeBadge = new Grid();
            schedulerNoticeBadge.Children.Add(SchedulerNoticeRing);
            schedulerNoticeBadge.Children.Add(SchedulerNoticeDisc);
            schedulerNoticeBadge.Children.Add(SchedulerNoticeIcon);
            SchedulerNoticeOpenButton = new Button { Content = schedulerNoticeBadge };
            SchedulerNoticeOpenButton.Click += SchedulerNoticeOpen_Click;

            SchedulerInfoLabel = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            SchedulerInfoLabel.SetBinding(TextBlock.TextProperty, new Binding(nameof(SchedulerInfoText)) { Source = this });
            SchedulerInfoCloseButton = new Button { Content = "x" };
            SchedulerInfoCloseButton.Click += SchedulerInfoCloseButton_Click;

            var schedulerInfoGrid = new Grid();
            AddColumns(schedulerInfoGrid, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto);
            AddToGrid(schedulerInfoGrid, SchedulerNoticeOpenButton, 0, 0);
            AddToGrid(schedulerInfoGrid, SchedulerInfoLabel, 0, 1);
            AddToGrid(schedulerInfoGrid, SchedulerInfoCloseButton, 0, 2);
            SchedulerInfoCard = new Border { Name = ControlCardSlots.SchedulerNotification, Visibility = Visibility.Collapsed, Child = schedulerInfoGrid };
            SchedulerInfoCard.SetBinding(VisibilityProperty, new Binding(nameof(SchedulerSectionVisibility)) { Source = this });
            SchedulerInfoCard.IsVisibleChanged += SchedulerCard_IsVisibleChanged;
            CardsPanel.Children.Add(SchedulerInfoCard);

            // Scheduler resume card
            SchedulerResumeScale = new ScaleTransform();
            SchedulerResumeRing = new Ellipse
            {
                RenderTransformOrigin = new AppPoint(0.5, 0.5),
                RenderTransform = SchedulerResumeScale
            };
            SchedulerResumeSubtitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
            SchedulerResumeTextPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            SchedulerResumeTextPanel.Children.Add(SchedulerResumeSubtitle);
            SchedulerResumeButton = new Button { Content = "Resume" };
            SchedulerResumeButton.Click += SchedulerResumeButton_Click;
            SchedulerResumeDismissButton = new Button { Content = "x" };
            SchedulerResumeDismissButton.Click += SchedulerResumeDismissButton_Click;

            var schedulerResumeGrid = new Grid();
            AddColumns(schedulerResumeGrid, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto);
            AddToGrid(schedulerResumeGrid, SchedulerResumeRing, 0, 0);
            AddToGrid(schedulerResumeGrid, SchedulerResumeTextPanel, 0, 1);
            AddToGrid(schedulerResumeGrid, SchedulerResumeButton, 0, 2);
            AddToGrid(schedulerResumeGrid, SchedulerResumeDismissButton, 0, 3);
            SchedulerResumeCard = new Border { Name = ControlCardSlots.SchedulerResume, Visibility = Visibility.Collapsed, Child = schedulerResumeGrid };
            SchedulerResumeCard.IsVisibleChanged += SchedulerCard_IsVisibleChanged;
            SchedulerResumeCard.SizeChanged += SchedulerResumeCard_SizeChanged;
            CardsPanel.Children.Add(SchedulerResumeCard);

            // Charging status card
            ChargingStatusRing = new Ellipse();
            ChargingStatusDisc = new Ellipse();
            ChargingStatusGlyph = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var chargingStatusBadge = new Grid();
            chargingStatusBadge.Children.Add(ChargingStatusRing);
            chargingStatusBadge.Children.Add(ChargingStatusDisc);
            chargingStatusBadge.Children.Add(ChargingStatusGlyph);

            ChargingStatusLabel = new TextBlock();
            ChargingStatusSubtitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
            ChargingStatusCountdown = new TextBlock();
            ChargingStatusSlides = new Grid();
            ChargingStatusSlides.Children.Add(ChargingStatusSubtitle);
            ChargingStatusSlides.Children.Add(ChargingStatusCountdown);
            var chargingStatusText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            chargingStatusText.Children.Add(ChargingStatusLabel);
            chargingStatusText.Children.Add(ChargingStatusSlides);

            ChargingStatusHistoryButton = new Button();
            ChargingStatusHistoryButton.Click += ChargingStatusHistoryButton_Click;
            ChargingStatusScheduleArrow = new TextBlock { VerticalAlignment = VerticalAlignment.Center };

            var chargingStatusGrid = new Grid();
            AddColumns(chargingStatusGrid, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto);
            AddToGrid(chargingStatusGrid, chargingStatusBadge, 0, 0);
            AddToGrid(chargingStatusGrid, chargingStatusText, 0, 1);
            AddToGrid(chargingStatusGrid, ChargingStatusHistoryButton, 0, 2);
            AddToGrid(chargingStatusGrid, ChargingStatusScheduleArrow, 0, 3);
            ChargingStatusCard = new Border { Name = ControlCardSlots.Charging, Focusable = true, Child = chargingStatusGrid };
            ChargingStatusCard.MouseLeftButtonDown += ChargingStatusCard_MouseLeftButtonDown;
            ChargingStatusCard.MouseLeftButtonUp += ChargingStatusCard_MouseLeftButtonUp;
            ChargingStatusCard.MouseLeave += ChargingStatusCard_MouseLeave;
            ChargingStatusCard.KeyDown += ChargingStatusCard_KeyDown;
            CardsPanel.Children.Add(ChargingStatusCard);

            // Fleet and scheduler summary
            FleetCardStatus = new TextBlock();
            FleetCard = new Button { Name = ControlCardSlots.Fleet, HorizontalContentAlignment = HorizontalAlignment.Stretch, Content = FleetCardStatus };
            FleetCard.Click += FleetCard_Click;
            CardsPanel.Children.Add(FleetCard);

            SchedulerSummaryText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            SchedulerSummaryCard = new Button { Name = ControlCardSlots.SchedulerSummary, HorizontalContentAlignment = HorizontalAlignment.Stretch, Content = SchedulerSummaryText };
            SchedulerSummaryCard.Click += SchedulerSummary_Click;
            CardsPanel.Children.Add(SchedulerSummaryCard);

            // Manual switch card
            // Light-bulb glyphs: grey while the output is off, yellow while it is on.
            ManualSwitchBulb = new TextBlock { Text = "\uE82F", FontFamily = new FontFamily("Segoe MDL2 Assets"), Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center };
            ManualSwitchLitBulb = new TextBlock { Text = "\uE82F", FontFamily = new FontFamily("Segoe MDL2 Assets"), Foreground = Brushes.Gold, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            var bulbHost = new Grid();
            bulbHost.Children.Add(ManualSwitchBulb);
            bulbHost.Children.Add(ManualSwitchLitBulb);

            ManualSwitchStatusText = new TextBlock();
            ManualSwitchStateBadge = new Border { Child = ManualSwitchStatusText, VerticalAlignment = VerticalAlignment.Center };

            var manualSwitchHeader = new Grid();
            AddColumns(manualSwitchHeader, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto);
            AddToGrid(manualSwitchHeader, bulbHost, 0, 0);
            AddToGrid(manualSwitchHeader, new TextBlock { Text = "Manual switch", VerticalAlignment = VerticalAlignment.Center }, 0, 1);
            AddToGrid(manualSwitchHeader, ManualSwitchStateBadge, 0, 2);
            ManualSwitchHeaderButton = new Button { HorizontalContentAlignment = HorizontalAlignment.Stretch, Content = manualSwitchHeader };
            ManualSwitchHeaderButton.Click += OnManualSwitchHeader_Clicked;
            ManualSwitchHeaderButton.KeyDown += ManualSwitchHeaderButton_KeyDown;

            ManualSwitchOffButton = new Button { Content = "Off" };
            ManualSwitchOffButton.Click += ManualSwitchPower_Click;
            ManualSwitchOnButton = new Button { Content = "On" };
            ManualSwitchOnButton.Click += ManualSwitchPower_Click;
            ManualSwitchPowerRow = new Grid();
            AddColumns(ManualSwitchPowerRow, new GridLength(1, GridUnitType.Star), new GridLength(1, GridUnitType.Star));
            AddToGrid(ManualSwitchPowerRow, ManualSwitchOffButton, 0, 0);
            AddToGrid(ManualSwitchPowerRow, ManualSwitchOnButton, 0, 1);

            ManualSwitchMessageText = new TextBlock { TextWrapping = TextWrapping.Wrap };

            var manualSwitchContent = new StackPanel();
            manualSwitchContent.Children.Add(ManualSwitchHeaderButton);
            manualSwitchContent.Children.Add(ManualSwitchPowerRow);
            manualSwitchContent.Children.Add(ManualSwitchMessageText);
            manualSwitch = new Border { Name = ControlCardSlots.ManualSwitch, Child = manualSwitchContent };
            CardsPanel.Children.Add(manualSwitch);

            // Compact status tiles
            CompactStatusRow = new Grid { Name = ControlCardSlots.Compact };
            CompactGapColumn = new ColumnDefinition { Width = new GridLength(8) };
            CompactConnectionColumn = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            CompactStatusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            CompactStatusRow.ColumnDefinitions.Add(CompactGapColumn);
            CompactStatusRow.ColumnDefinitions.Add(CompactConnectionColumn);
            CompactSecondRow = new RowDefinition { Height = new GridLength(0) };
            CompactStatusRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            CompactStatusRow.RowDefinitions.Add(CompactSecondRow);
            CompactStatusRow.SizeChanged += CompactStatusRow_SizeChanged;

            PowerBadge = new Ellipse();
            PowerCardIcon = new ShapePath();
            PowerCardTitle = new TextBlock();
            PowerCardValue = new TextBlock();
            PowerCardSubtitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
            var powerBadgeHost = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
            powerBadgeHost.Children.Add(PowerBadge);
            powerBadgeHost.Children.Add(PowerCardIcon);
            PowerTileContent = new StackPanel();
            PowerTileContent.Children.Add(powerBadgeHost);
            PowerTileContent.Children.Add(PowerCardTitle);
            PowerTileContent.Children.Add(PowerCardValue);
            PowerTileContent.Children.Add(PowerCardSubtitle);

            SoundAlarmTileBadge = new Ellipse();
            SoundAlarmTileIcon = new ShapePath();
            SoundAlarmTileTitle = new TextBlock();
            SoundAlarmTileSubtitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
            var soundAlarmBadgeHost = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
            soundAlarmBadgeHost.Children.Add(SoundAlarmTileBadge);
            soundAlarmBadgeHost.Children.Add(SoundAlarmTileIcon);
            SoundAlarmTileContent = new StackPanel { Visibility = Visibility.Collapsed };
            SoundAlarmTileContent.Children.Add(soundAlarmBadgeHost);
            SoundAlarmTileContent.Children.Add(SoundAlarmTileTitle);
            SoundAlarmTileContent.Children.Add(SoundAlarmTileSubtitle);

            var powerTiles = new Grid();
            powerTiles.Children.Add(PowerTileContent);
            powerTiles.Children.Add(SoundAlarmTileContent);

            CompactPowerMotion = new TranslateTransform();
            PowerStatusCard = new Border
            {
                Focusable = true,
                RenderTransform = CompactPowerMotion,
                Child = powerTiles
            };
            AttachCompactTileHandlers(PowerStatusCard);
            PowerStatusCard.KeyDown += PowerStatusCard_KeyDown;
            AddToGrid(CompactStatusRow, PowerStatusCard, 0, 0);

            ConnectionBadge = new Ellipse();
            ConnectionCardIcon = new ShapePath();
            ConnectionCardValue = new TextBlock();
            ConnectionCardSubtitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
            var connectionBadgeHost = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
            connectionBadgeHost.Children.Add(ConnectionBadge);
            connectionBadgeHost.Children.Add(ConnectionCardIcon);
            var connectionContent = new StackPanel();
            connectionContent.Children.Add(connectionBadgeHost);
            connectionContent.Children.Add(ConnectionCardValue);
            connectionContent.Children.Add(ConnectionCardSubtitle);

            CompactConnectionMotion = new TranslateTransform();
            ConnectionStatusCard = new Border
            {
                Focusable = true,
                RenderTransform = CompactConnectionMotion,
                Child = connectionContent
            };
            AttachCompactTileHandlers(ConnectionStatusCard);
            ConnectionStatusCard.KeyDown += ConnectionStatusCard_KeyDown;
            AddToGrid(CompactStatusRow, ConnectionStatusCard, 0, 2);

            CardsPanel.Children.Add(CompactStatusRow);

            // Allowed charge drop
            var allowedChargeDropItem = new MenuItem { Header = "Allowed charge drop" };
            allowedChargeDropItem.Click += AllowedChargeDropButton_Clicked;
            var allowedChargeDropMenu = new ContextMenu();
            allowedChargeDropMenu.Items.Add(allowedChargeDropItem);

            AllowedChargeDropMinusButton = new Button { Content = "-" };
            AllowedChargeDropMinusButton.Click += AllowedChargeDropMinus_Click;
            AllowedChargeDropValueText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
            AllowedChargeDropValueText.SetBinding(TextBlock.TextProperty, new Binding(nameof(AllowedChargeDrop)) { Source = this });
            AllowedChargeDropPlusButton = new Button { Content = "+" };
            AllowedChargeDropPlusButton.Click += AllowedChargeDropPlus_Click;
            AllowedChargeDropResetButton = new Button { Content = "Reset" };
            AllowedChargeDropResetButton.Click += AllowedChargeDropReset_Click;

            var allowedChargeDropGrid = new Grid();
            AddColumns(allowedChargeDropGrid, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto);
            AddToGrid(allowedChargeDropGrid, AllowedChargeDropMinusButton, 0, 0);
            AddToGrid(allowedChargeDropGrid, AllowedChargeDropValueText, 0, 1);
            AddToGrid(allowedChargeDropGrid, AllowedChargeDropPlusButton, 0, 2);
            AddToGrid(allowedChargeDropGrid, AllowedChargeDropResetButton, 0, 3);
            AllowedChargeDropControl = new Border
            {
                Name = ControlCardSlots.AllowedCharge,
                ContextMenu = allowedChargeDropMenu,
                Child = allowedChargeDropGrid
            };
            CardsPanel.Children.Add(AllowedChargeDropControl);

            // Passthrough card
            PassthroughGlyph = new ShapePath();
            PassthroughSubtitleText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            PassthroughStatusText = new TextBlock();
            PassthroughStatusPill = new Border { Child = PassthroughStatusText, VerticalAlignment = VerticalAlignment.Center };
            var passthroughGrid = new Grid();
            AddColumns(passthroughGrid, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto);
            AddToGrid(passthroughGrid, PassthroughGlyph, 0, 0);
            AddToGrid(passthroughGrid, PassthroughSubtitleText, 0, 1);
            AddToGrid(passthroughGrid, PassthroughStatusPill, 0, 2);
            carPlayMode = new Button { Name = ControlCardSlots.Passthrough, HorizontalContentAlignment = HorizontalAlignment.Stretch, Content = passthroughGrid };
            carPlayMode.Click += PassthroughCard_Click;
            CardsPanel.Children.Add(carPlayMode);

            DidYouKnowCard = new ControlDidYouKnowCard();
            ControlCardsPanel.SetSpanBoth(DidYouKnowCard, true);
            CardsPanel.Children.Add(DidYouKnowCard);

            Content = root;
        }

        /// <summary>
        /// Hooks the mouse and touch events in pairs, including both capture-loss events, so a drag
        /// on a tile can be ended even when no up event arrives.
        /// </summary>
        private void AttachCompactTileHandlers(Border tile)
        {
            tile.MouseLeftButtonDown += CompactTile_MouseDown;
            tile.MouseMove += CompactTile_MouseMove;
            tile.MouseLeftButtonUp += CompactTile_MouseUp;
            tile.LostMouseCapture += CompactTile_LostMouseCapture;
            tile.TouchDown += CompactTile_TouchDown;
            tile.TouchMove += CompactTile_TouchMove;
            tile.TouchUp += CompactTile_TouchUp;
            tile.LostTouchCapture += CompactTile_LostTouchCapture;
        }

        /// <summary>
        /// Columns are appended in argument order. For example, Auto, Star, Auto gives three
        /// columns where the middle one takes all leftover width. An empty call adds nothing.
        /// </summary>
        private static void AddColumns(Grid grid, params GridLength[] widths)
        {
            foreach (var width in widths)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            }
        }

        /// <summary>
        /// Row and column are attached properties set before the element joins the grid. WPF clamps
        /// an index past the last defined row or column to that last one instead of failing.
        /// </summary>
        private static void AddToGrid(Grid grid, UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }

        private void ControlEngine_HardwareModeDataUpdated(object sender, Models.HardwareModeDataEventArgs e)
        {
            try
            {
                // Check for half power mode data
                if (e.ContainsKey("halfPowerMode") && e.ContainsKey("halfPowerDuration"))
                {
                    // Values are read on the thread that raised the event and captured by the
                    // lambda. If either value is missing, the fallbacks false and 0 both lead to
                    // the stop branch.
                    bool isHalfPower = e.GetBool("halfPowerMode", false);
                    int duration = e.GetInt("halfPowerDuration", 0);

                    Dispatcher.SafeInvoke(() =>
                    {
                        // The countdown starts only when half power is on and the duration is
                        // positive. For example, true with a duration of 0 stops the countdown
                        // instead.
                        if (isHalfPower && duration > 0)
                        {
                            StartHalfPowerModeCountdown(duration);
                        }
                        else
                        {
                            StopHalfPowerModeCountdown();
                        }
                    });
                }

                // Check for temporary PD mode data
                if (e.ContainsKey("temporaryPDMode"))
                {
                    // A null fallback means a missing value and an explicit null are both treated
                    // as the mode being cleared.
                    string tempMode = e.GetString("temporaryPDMode", null);

                    Dispatcher.SafeInvoke(() =>
                    {
                        // The property is set before the null check, so a cleared mode is still
                        // stored and reported through the page's own property.
                        TemporaryPDMode = tempMode;

                        // If temporary mode was cleared, stop half power countdown too
                        if (tempMode == null)
                        {
                            StopHalfPowerModeCountdown();
                            LoggingHelper.Log("Stopped half power countdown due to temporary PD mode cleared");
                        }

                        LoggingHelper.Log($"Temporary PD mode set from ControlEngine: {tempMode ?? "cleared"}");
                    });
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the page is left in whatever state it had
                // reached.
                LoggingHelper.Log($"Error handling ControlEngine hardware mode data: {ex.Message}");
            }
        }

        /// <summary>
        /// Any property name other than the three checked here is ignored.
        /// </summary>
        private void ControlEngine_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName == "PowerMode" ||
                    e.PropertyName == "HalfPowerModeActive")
                {
                    Dispatcher.SafeInvoke(() =>
                    {
                        UpdatePdModeDescription();
                    });
                }

                if (e.PropertyName == "ManualSwitchState")
                {
                    Dispatcher.SafeInvoke(() =>
                    {
                        // The card is refreshed before the status label, so the label is rebuilt
                        // after the switch card has taken on the new state.
                        RefreshManualSwitchCard();
                        RefreshStatusLabel();
                    });
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Error handling ControlEngine property change: {ex.Message}");
            }
        }

        private void OnBluetoothStatMessageReceived(
            BluetoothEngine owner,
            Engines.ChargingProfileRecorder.BleSession session)
        {
            // BeginInvoke queues the work and returns at once, so the thread delivering the stat
            // message is never blocked by UI work.
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                // Drops stale messages. The owner must still be both the engine this page
                // subscribed to and the app-wide engine, and the session's address and generation
                // must match the engine's current link. A message from an earlier connection
                // generation therefore changes nothing.
                if (!ReferenceEquals(owner, subscribedBluetoothEngine) ||
                    !ReferenceEquals(owner, App.BluetoothEngine) ||
                    !owner.IsCurrentLink(session.Address, session.Generation))
                {
                    return;
                }

                // Only the compact cards are refreshed; the rest of the page is left as it is.
                RefreshCompactCards();
            }));
        }
    }
}
