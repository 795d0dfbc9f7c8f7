using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ZenbeTro.Helpers;
using Path = System.Windows.Shapes.Path;

namespace ZenbeTro.CustomControls
{
    /// <summary>
    /// TabBar - Custom tab navigation control matching ZenbeTro design language.
    /// Icon-based tab navigation.
    /// </summary>
    public partial class TabBar : UserControl
    {
        // Visual tab order used for arrow-key navigation:
        // Schedule sits before Settings on screen even though its index is higher.
        private static readonly int[] VisualTabOrder =
        {
            AppConstants.TAB_SCAN,
            AppConstants.TAB_CONTROL,
            AppConstants.TAB_HWMODE,
            AppConstants.TAB_SCHEDULE,
            AppConstants.TAB_SETTINGS,
            AppConstants.TAB_HELP
        };

        /// <summary>
        /// SelectedTab dependency property - gets or sets the currently selected tab
        /// </summary>
        public static readonly DependencyProperty SelectedTabProperty =
            DependencyProperty.Register(
                nameof(SelectedTab),
                typeof(int),
                typeof(TabBar),
                new PropertyMetadata(AppConstants.TAB_SCAN, OnSelectedTabChanged));

        public int SelectedTab
        {
            get => (int)GetValue(SelectedTabProperty);
            set => SetValue(SelectedTabProperty, value);
        }

        /// <summary>
        /// TabSelectionChanged event - raised when user clicks a different tab.
        /// Scan = 0, Control = 1, HWMode = 2, Settings = 3, Schedule = 4, Help = 5
        /// </summary>
        public event EventHandler<int> TabSelectionChanged;

        public TabBar()
        {
            InitializeComponent();
            // Called before UpdateTopRule so that CurrentTheme holds a value when the divider is
            // first styled.
            ShellThemeHelper.Initialize();
            UpdateTabSelection();
            UpdateTopRule();

            PreviewKeyDown += OnTabBarPreviewKeyDown;
            Loaded += OnTabBarLoaded;
            Unloaded += OnTabBarUnloaded;
        }

        /// <summary>
        /// Re-sync top divider when control is added to the visual tree (handles
        /// cases where ShellThemeHelper.ThemeChanged fired before Loaded).
        /// </summary>
        private void OnTabBarLoaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding stops a duplicate subscription when the control is loaded
            // more than once, for example on re-parenting.
            ShellThemeHelper.ThemeChanged -= OnShellThemeChanged;
            ShellThemeHelper.ThemeChanged += OnShellThemeChanged;
            UpdateTopRule();
        }

        private void OnTabBarUnloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing here stops the static ThemeChanged event from holding this control
            // alive once it leaves the tree.
            ShellThemeHelper.ThemeChanged -= OnShellThemeChanged;
        }

        private void OnShellThemeChanged(object sender, EventArgs e)
        {
            UpdateTopRule();
        }

        /** Top divider: HighContrast uses HC resources. Light/Dark use TextPrimary @ 10% opacity. */
        private void UpdateTopRule()
        {
            bool hcActive = ShellThemeHelper.CurrentTheme == ShellThemeHelper.ShellTheme.HighContrast;
            // SetResourceReference tracks brush swaps on theme change, while the opacity has to be
            // reset by hand on each call.
            TopRule.SetResourceReference(Shape.FillProperty,
                hcActive ? "ShellBrushDivider" : "ShellBrushTextPrimary");
            TopRule.Opacity = hcActive ? 1.0 : 0.1;
        }

        /// <summary>
        /// Called when SelectedTab property changes from external source
        /// </summary>
        private static void OnSelectedTabChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TabBar tabBar)
            {
                tabBar.UpdateTabSelection();
            }
        }

        /// <summary>
        /// Update visual state of tabs based on SelectedTab value
        /// </summary>
        private void UpdateTabSelection()
        {
            // Values outside the six known tabs leave the current radio check unchanged.
            switch (SelectedTab)
            {
                case AppConstants.TAB_SCAN:
                    ScanTab.IsChecked = true;
                    break;
                case AppConstants.TAB_CONTROL:
                    ControlTab.IsChecked = true;
                    break;
                case AppConstants.TAB_HWMODE:
                    HWModeTab.IsChecked = true;
                    break;
                case AppConstants.TAB_SETTINGS:
                    SettingsTab.IsChecked = true;
                    break;
                case AppConstants.TAB_SCHEDULE:
                    ScheduleTab.IsChecked = true;
                    break;
                case AppConstants.TAB_HELP:
                    HelpTab.IsChecked = true;
                    break;
            }
        }

        /// <summary>
        /// Handle tab button clicks - update SelectedTab and raise event.
        /// Mouse path only; keyboard navigation uses OnTabBarPreviewKeyDown.
        /// </summary>
        private void TabButton_Click(object sender, RoutedEventArgs e)
        {
            // Silent update preserves radio highlight without forwarding nav.
            if (_isSilentUpdate)
            {
                return;
            }

            // Setting SelectedTab from code checks a radio button, which can raise Click; while
            // _isSilentUpdate is set that path is ignored so no navigation is forwarded.
            if (sender is RadioButton clickedButton)
            {
                int newTab = GetTabIndex(clickedButton);

                // Only raise event if tab actually changed.
                if (newTab != SelectedTab)
                {
                    // SelectedTab is assigned before the event fires, so handlers reading it see
                    // the new tab.
                    SelectedTab = newTab;
                    TabSelectionChanged?.Invoke(this, newTab);
                }
            }
        }

        /// <summary>
        /// Left/Right arrow navigation between tabs, handled in the control's own PreviewKeyDown.
        /// Steps through VisualTabOrder, wrapping around, and respects RightToLeft flow direction.
        /// </summary>
        private void OnTabBarPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Key input is ignored during a silent update so it cannot trigger navigation.
            if (_isSilentUpdate)
            {
                return;
            }

            int step;
            bool isRtl = FlowDirection == FlowDirection.RightToLeft;
            switch (e.Key)
            {
                case Key.Left:
                    step = isRtl ? 1 : -1; // RTL: Left moves toward higher visual index
                    break;
                case Key.Right:
                    step = isRtl ? -1 : 1;
                    break;
                default:
                    return;
            }

            // SelectedTab is looked up by value in VisualTabOrder, not used as a position, because
            // Schedule and Settings are stored in the opposite order on screen.
            int idx = Array.IndexOf(VisualTabOrder, SelectedTab);
            // An unknown SelectedTab leaves the key unhandled so it can reach other handlers.
            if (idx < 0)
            {
                return;
            }

            // Adding Length before taking the modulo keeps the index positive: from position 0
            // with step -1, (0 - 1 + 6) % 6 = 5 wraps to Help.
            int newTab = VisualTabOrder[(idx + step + VisualTabOrder.Length) % VisualTabOrder.Length];
            // Set Handled only after confirming we own the navigation.
            e.Handled = true;

            // Move keyboard focus to the new tab. Setting IsChecked directly via
            // UpdateTabSelection does NOT move keyboard focus.
            Control target = GetButtonForTab(newTab);
            // Focus is set first, and a focused radio button may check itself and raise Click; the
            // newTab != SelectedTab test below and in the click handler keeps the event from
            // firing twice.
            target?.Focus();

            if (newTab != SelectedTab)
            {
                SelectedTab = newTab;
                TabSelectionChanged?.Invoke(this, newTab);
            }
        }

        /// <summary>
        /// Get the RadioButton corresponding to a tab index (0=Scan, 1=Control, 2=HWMode, 3=Settings, 4=Schedule, 5=Help)
        /// </summary>
        private RadioButton GetButtonForTab(int tabIndex)
        {
            switch (tabIndex)
            {
                case AppConstants.TAB_SCAN: return ScanTab;
                case AppConstants.TAB_CONTROL: return ControlTab;
                case AppConstants.TAB_HWMODE: return HWModeTab;
                case AppConstants.TAB_SETTINGS: return SettingsTab;
                case AppConstants.TAB_SCHEDULE: return ScheduleTab;
                case AppConstants.TAB_HELP: return HelpTab;
                default: return null;
            }
        }

        /// <summary>
        /// Get tab index from RadioButton (0=Scan, 1=Control, 2=HWMode, 3=Settings, 4=Schedule, 5=Help)
        /// </summary>
        private int GetTabIndex(RadioButton button)
        {
            if (button == ScanTab) return AppConstants.TAB_SCAN;
            if (button == ControlTab) return AppConstants.TAB_CONTROL;
            if (button == HWModeTab) return AppConstants.TAB_HWMODE;
            if (button == SettingsTab) return AppConstants.TAB_SETTINGS;
            if (button == ScheduleTab) return AppConstants.TAB_SCHEDULE;
            if (button == HelpTab) return AppConstants.TAB_HELP;
            // Buttons that are not recognised fall back to Scan rather than producing an invalid
            // index.
            return AppConstants.TAB_SCAN;
        }

        /// <summary>
        /// Public method to programmatically navigate to a specific tab
        /// </summary>
        public void NavigateToTab(int tabIndex)
        {
            // The range test assumes the tab constants run contiguously from TAB_SCAN to TAB_HELP.
            if (tabIndex >= AppConstants.TAB_SCAN && tabIndex <= AppConstants.TAB_HELP)
            {
                SelectedTab = tabIndex;
            }
        }

        /// <summary>When true, suppresses click/keyboard forwarding and only syncs button state.
        /// Use this whenever changing SelectedTab as code rather than for a real user action.</summary>
        private bool _isSilentUpdate;

        /// <summary>
        /// Programmatically highlight a tab WITHOUT raising TabSelectionChanged
        /// (used by MainWindow after it has already done its navigation work).
        /// </summary>
        public void SetSelectedTabSilently(int tabIndex)
        {
            if (tabIndex < AppConstants.TAB_SCAN || tabIndex > AppConstants.TAB_HELP)
                return;

            // The finally block always clears the flag, even if a change callback throws, so later
            // clicks are not suppressed for good.
            _isSilentUpdate = true;
            try
            {
                SelectedTab = tabIndex;
            }
            finally
            {
                _isSilentUpdate = false;
            }
        }

        /// <summary>
        /// Convenience methods for direct navigation to specific tabs
        /// </summary>
        public void NavigateToScan() => NavigateToTab(AppConstants.TAB_SCAN);
        public void NavigateToControl() => NavigateToTab(AppConstants.TAB_CONTROL);
        public void NavigateToHWMode() => NavigateToTab(AppConstants.TAB_HWMODE);
        public void NavigateToSettings() => NavigateToTab(AppConstants.TAB_SETTINGS);
        public void NavigateToSchedule() => NavigateToTab(AppConstants.TAB_SCHEDULE);
        public void NavigateToHelp() => NavigateToTab(AppConstants.TAB_HELP);

        /// <summary>
        /// Show or hide the Settings badge dot (controlled by parent window)
        /// </summary>
        public void SetSettingsBadge(bool show)
        {
            SettingsBadge.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
