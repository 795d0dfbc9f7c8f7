/*
 * Runs a help browser page: a sidebar of categories, a content pane of cards for the chosen
 * section, and drill-in from a card's subsection buttons. Sections come from a shared content
 * loader whose loading, error and loaded states are replayed on subscribe and then followed
 * through its events, and they are merged once with a bundled release-notes section into a cached
 * list. The selected category id, the drill-in stack and the set of expanded card ids are the
 * shared state. Every click handler changes that state first and then calls DisplaySection, which
 * rebuilds the header and card view models from it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ZenbeTro.CustomControls;
using ZenbeTro.Extensions;
using ZenbeTro.Models;

namespace ZenbeTro.Pages
{
    /// <summary>
    /// Interaction logic for HelpPage.xaml
    /// </summary>
    public partial class HelpPage : Page
    {
        /// <summary>
        /// Sidebar widths in device-independent pixels; SetSidebarExpanded animates between them,
        /// for example from 160 down to 60 over 400 ms when a category is picked.
        /// </summary>
        private const double SidebarExpandedWidth = 160.0;
        private const double SidebarCollapsedWidth = 60.0;
        private const int SidebarAnimationMs = 400;
        private const int ContentFadeMs = 300;

        /// <summary>
        /// Set from GetShared, so it is the loader this page subscribes to and detaches from on
        /// Unloaded.
        /// </summary>
        private HelpContentLoader contentLoader;
        private ObservableCollection<CategoryViewModel> categories;
        /// <summary>
        /// Id of the chosen top-level section; if the loaded sections lack it, OnContentLoaded
        /// falls back to the first section.
        /// </summary>
        private string selectedSectionId = "gettingStarted";
        /// <summary>
        /// Card ids whose subsections are shown; DisplaySection reads it so expansion survives
        /// re-rendering, and it is cleared whenever the user leaves the current section.
        /// </summary>
        private HashSet<string> expandedCards = new HashSet<string>();
        /// <summary>
        /// Drill-in path of subsections; when it is non-empty, its last entry is what
        /// DisplaySection shows instead of the selected category.
        /// </summary>
        private List<HelpSectionData> navigationStack = new List<HelpSectionData>();
        private HelpSectionData currentSection;
        /// <summary>
        /// Starts true to match CategoryViewModel's expanded default; SetSidebarExpanded returns
        /// early when asked for the state it already has.
        /// </summary>
        private bool isSidebarExpanded = true;
        private readonly ZenbeTro.Dialogs.SupportFormCover _supportForm = new ZenbeTro.Dialogs.SupportFormCover();

        public HelpPage()
        {
            InitializeComponent();
            InitializeHelpSystem();
            SetVersionText();

            // The constructor already subscribes, but the page can be unloaded and loaded again,
            // so Loaded subscribes once more; SubscribeHelpContent removes handlers before adding
            // them, so handlers never stack up.
            Loaded += (s, e) => SubscribeHelpContent();
            // Detaching matters because the loader holds delegates to this page while subscribed
            // and would keep calling into it after it leaves the visual tree.
            Unloaded += (s, e) =>
            {
                contentLoader.ContentLoaded -= OnContentLoaded;
                contentLoader.ErrorOccurred -= OnErrorOccurred;
                _supportForm.Close();
            };
        }

        /// <summary>
        /// Shows the informational version without its build metadata, or the assembly version when
        /// no informational version exists.
        /// </summary>
        private void SetVersionText()
        {
            var informationalVersion = System.Reflection.Assembly.GetExecutingAssembly()
                .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
                .FirstOrDefault()?.InformationalVersion;

            if (!string.IsNullOrEmpty(informationalVersion))
            {
                // Strip build metadata (e.g. "+a1b2c3d") for the banner display.
                var plusIndex = informationalVersion.IndexOf('+');
                // A version such as "2.4.1+7f" has '+' at index 5, giving "2.4.1"; when '+' is
                // missing (-1) or is the first character (0), the string is kept whole.
                var display = plusIndex > 0 ? informationalVersion.Substring(0, plusIndex) : informationalVersion;
                VersionBannerText.Text = $"Sysanix for Windows, v. {display}";
            }
            else
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                var semVer = version?.ToString(3) ?? "1.0.0";
                VersionBannerText.Text = $"Sysanix for Windows, v. {semVer}";
            }
        }

        /// <summary>
        /// Follows the system's client-area animation setting, so users who turn animations off get
        /// instant sidebar and content changes.
        /// </summary>
        private static bool MotionEnabled => SystemParameters.ClientAreaAnimation;

        private void InitializeHelpSystem()
        {
            contentLoader = HelpContentLoader.GetShared();
            categories = new ObservableCollection<CategoryViewModel>();
            CategoryList.ItemsSource = categories;

            // The loading panel shows at once; SubscribeHelpContent then swaps it for content or
            // an error if the loader has already finished.
            ShowLoadingState();
            SubscribeHelpContent();
        }

        /// <summary>
        /// Syncs the page with the loader's current state and then waits for its events. If the
        /// loader is still loading, the loading view stays; if it holds an error, the error view is
        /// shown; otherwise the content already held is rendered at once. Handlers are removed
        /// before being added, so calling this again never attaches them twice.
        /// </summary>
        private void SubscribeHelpContent()
        {
            contentLoader.ContentLoaded -= OnContentLoaded;
            contentLoader.ErrorOccurred -= OnErrorOccurred;
            contentLoader.ContentLoaded += OnContentLoaded;
            contentLoader.ErrorOccurred += OnErrorOccurred;

            if (contentLoader.IsLoading)
            {
                ShowLoadingState();
            }
            else if (!string.IsNullOrEmpty(contentLoader.Error))
            {
                OnErrorOccurred(this, contentLoader.Error);
            }
            else
            {
                OnContentLoaded(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Drops the cached display list so DisplaySections rebuilds it from the new loader
        /// sections. It then refills the sidebar in Order order, keeps or repairs the selection,
        /// and renders the current section. UI changes run through the page Dispatcher with the
        /// SafeInvoke extension.
        /// </summary>
        private void OnContentLoaded(object sender, EventArgs e)
        {
            displaySections = null;
            Dispatcher.SafeInvoke(() =>
            {
                HideLoadingState();
                categories.Clear();

                foreach (var section in DisplaySections.OrderBy(s => s.Order))
                {
                    categories.Add(new CategoryViewModel
                    {
                        Section = section,
                        Title = section.Title,
                        Icon = GetIconForSystemImage(section.SystemImage),
                        GradientStart = section.Gradient.FirstOrDefault(),
                        GradientEnd = section.Gradient.LastOrDefault(),
                        IsSelected = section.Id == selectedSectionId,
                        IsExpanded = isSidebarExpanded
                    });
                }

                // A reload can drop the selected section; the first section then becomes selected.
                // With no sections at all, the id stays as it is and DisplaySection shows the
                // empty state.
                if (DisplaySections.Any(s => s.Id == selectedSectionId) == false)
                {
                    if (DisplaySections.Any())
                    {
                        selectedSectionId = DisplaySections.First().Id;
                        UpdateCategorySelection();
                    }
                }

                DisplaySection();
            });
        }

        private void OnErrorOccurred(object sender, string error)
        {
            Dispatcher.SafeInvoke(() =>
            {
                ShowErrorState(error);
            });
        }

        /// <summary>
        /// This and the next two methods switch between the three view states; each sets all four
        /// panels, so whichever state was shown before leaves nothing visible behind.
        /// </summary>
        private void ShowLoadingState()
        {
            SidebarBorder.Visibility = Visibility.Collapsed;
            LoadingPanel.Visibility = Visibility.Visible;
            ErrorPanel.Visibility = Visibility.Collapsed;
            ContentScrollViewer.Visibility = Visibility.Collapsed;
        }

        private void HideLoadingState()
        {
            SidebarBorder.Visibility = Visibility.Visible;
            LoadingPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            ContentScrollViewer.Visibility = Visibility.Visible;
        }

        private void ShowErrorState(string error)
        {
            SidebarBorder.Visibility = Visibility.Collapsed;
            LoadingPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Visible;
            ContentScrollViewer.Visibility = Visibility.Collapsed;
            ErrorMessage.Text = error;
        }

        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            ShowLoadingState();
            // The loader's ContentLoaded or ErrorOccurred event then moves the page out of the
            // loading view.
            contentLoader.ReloadContent();
        }

        /// <summary>
        /// Selecting a category resets the drill-in stack and the card expansion, renders the
        /// section's root and narrows the sidebar to its icon width.
        /// </summary>
        private void CategoryButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is CategoryViewModel category)
            {
                // ✅ Collapsed sidebar: a click on the first row just re-expands it.
                if (!isSidebarExpanded && categories.FirstOrDefault() == category)
                {
                    SetSidebarExpanded(true);
                    return;
                }

                selectedSectionId = category.Section.Id;
                navigationStack.Clear();
                expandedCards.Clear();

                UpdateCategorySelection();
                DisplaySection();

                // ✅ The category's detail fills the shell again
                SetSidebarExpanded(false);

                ContentScrollViewer.ScrollToTop();
                FadeInContent();
            }
        }

        /// <summary>
        /// Pushes the subsection onto the drill-in stack; DisplaySection then shows it with the
        /// breadcrumb bar visible.
        /// </summary>
        private void SubsectionButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is SubsectionViewModel subsection)
            {
                navigationStack.Add(subsection.Section);

                // ✅ Drill-in narrows the sidebar
                SetSidebarExpanded(false);

                DisplaySection();
                ContentScrollViewer.ScrollToTop();

                // ✅ Post-transition focus for keyboard/screen readers (the
                // button was rebuilt, so move focus to the stable back button)
                Dispatcher.BeginInvoke((Action)(() => BackToCategoriesButton.Focus()),
                    System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Clears the whole stack rather than popping one level, so the user returns straight to
        /// the selected category's root cards.
        /// </summary>
        private void BackToCategories_Click(object sender, RoutedEventArgs e)
        {
            navigationStack.Clear();
            expandedCards.Clear();
            DisplaySection();
            ContentScrollViewer.ScrollToTop();

            // ✅ Focus the category that fills the shell again
            FocusSelectedCategory();
        }

        private void UpdateCategorySelection()
        {
            foreach (var category in categories)
            {
                category.IsSelected = category.Section.Id == selectedSectionId;
            }
        }

        /// <summary>
        /// Picks what to show: the top of the drill-in stack, otherwise the selected category,
        /// otherwise nothing. With nothing, only the empty-state text shows and the cards are
        /// cleared. The title brush and header gradient come from the section's colors, and a fresh
        /// CardViewModel is built for every card.
        /// </summary>
        private void DisplaySection()
        {
            if (navigationStack.Any())
            {
                currentSection = navigationStack.Last();
            }
            else
            {
                currentSection = DisplaySections.FirstOrDefault(s => s.Id == selectedSectionId);
            }

            var inNavigationStack = navigationStack.Any();
            BreadcrumbBar.Visibility = inNavigationStack ? Visibility.Visible : Visibility.Collapsed;

            BreadcrumbTitle.Text = currentSection?.Title ?? string.Empty;
            BreadcrumbIcon.Text = currentSection == null ? string.Empty : GetIconForSystemImage(currentSection.SystemImage);

            if (currentSection == null)
            {
                SectionHeader.Visibility = Visibility.Collapsed;
                EmptyStateText.Visibility = Visibility.Visible;
                CardsContainer.ItemsSource = null;
                return;
            }

            SectionHeader.Visibility = Visibility.Visible;
            EmptyStateText.Visibility = Visibility.Collapsed;

            SectionTitle.Text = currentSection.Title;
            SectionIcon.Text = GetIconForSystemImage(currentSection.SystemImage);
            var titleBrush = BuildGradientTextBrush(currentSection.Gradient);
            if (titleBrush != null)
            {
                SectionTitle.Foreground = titleBrush;
            }
            else
            {
                // Clearing the local value lets the style or theme foreground show again after a
                // section with a gradient.
                SectionTitle.ClearValue(TextBlock.ForegroundProperty);
            }

            if (currentSection.Gradient.Any())
            {
                SectionGradient.GradientStops.Clear();
                SectionGradient.GradientStops.Add(new GradientStop(currentSection.Gradient.First(), 0));
                SectionGradient.GradientStops.Add(new GradientStop(currentSection.Gradient.Last(), 1));
            }

            // New view models on each call; IsExpanded is restored from expandedCards by card id,
            // which keeps open cards open across re-renders.
            var cardViewModels = currentSection.Cards.Select(card => new CardViewModel
            {
                Card = card,
                Title = card.Title,
                Content = card.Content,
                StyleColor = card.Style.GetColor(),
                StyleIcon = card.Style.GetIcon(),
                HasSubsections = card.HasSubsections,
                Subsections = card.Subsections.Select(CreateSubsectionViewModel).ToList(),
                IsExpanded = expandedCards.Contains(card.Id)
            }).ToList();

            CardsContainer.ItemsSource = cardViewModels;
        }

        /// <summary>
        /// Toggles a card's subsection list; cards without subsections ignore the click. The id set
        /// and the view model are both updated, so the change shows at once through PropertyChanged
        /// and survives the next DisplaySection.
        /// </summary>
        private void ExpandButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is CardViewModel cardVM)
            {
                if (cardVM.Card.HasSubsections)
                {
                    if (expandedCards.Contains(cardVM.Card.Id))
                    {
                        expandedCards.Remove(cardVM.Card.Id);
                        cardVM.IsExpanded = false;
                    }
                    else
                    {
                        expandedCards.Add(cardVM.Card.Id);
                        cardVM.IsExpanded = true;
                    }
                }
            }
        }

        /// <summary>
        /// Any click on empty sidebar space toggles its width.
        /// </summary>
        private void SidebarBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Don't collapse when the press was on an actual category row
            // (even when the click surfaces on a child such as the row's
            // icon/title) — that row's own handler expands first instead.
            var hit = e.OriginalSource as DependencyObject;
            // Buttons and the scrollbar are excluded so that row clicks and scrolling do not
            // toggle the sidebar as well.
            if (FindAncestor<Button>(hit, SidebarBorder) != null ||
                FindAncestor<System.Windows.Controls.Primitives.ScrollBar>(hit, SidebarBorder) != null)
            {
                return;
            }

            SetSidebarExpanded(!isSidebarExpanded);
        }

        /// <summary>
        /// Updates the flag and every row's IsExpanded, then changes the border width, animated
        /// unless motion is off.
        /// </summary>
        private void SetSidebarExpanded(bool expanded)
        {
            if (isSidebarExpanded == expanded) return;

            isSidebarExpanded = expanded;

            foreach (var category in categories)
            {
                category.IsExpanded = expanded;
            }

            double targetWidth = expanded ? SidebarExpandedWidth : SidebarCollapsedWidth;

            if (!MotionEnabled)
            {
                // Removing any running animation lets the new local width show at once instead of
                // being hidden by an animated value.
                SidebarBorder.BeginAnimation(WidthProperty, null);
                SidebarBorder.Width = targetWidth;
                return;
            }

            // Starting from ActualWidth lets a toggle during a running animation continue from the
            // width on screen, without a jump.
            double startWidth = SidebarBorder.ActualWidth;
            // The local width is set to the target first; with FillBehavior.Stop the animated
            // value is released when the animation ends, and this base value keeps the final
            // width.
            SidebarBorder.Width = targetWidth;

            var widthAnimation = new DoubleAnimation(startWidth, targetWidth, TimeSpan.FromMilliseconds(SidebarAnimationMs))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            };

            SidebarBorder.BeginAnimation(WidthProperty, widthAnimation);
        }

        /// <summary>
        /// Fades the content pane in from transparent; any earlier fade is removed first, so with
        /// motion off the pane stays at its base opacity.
        /// </summary>
        private void FadeInContent()
        {
            ContentScrollViewer.BeginAnimation(OpacityProperty, null);

            if (!MotionEnabled)
            {
                return;
            }

            var opacityAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(ContentFadeMs))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };

            ContentScrollViewer.BeginAnimation(OpacityProperty, opacityAnimation);
        }

        private void FocusSelectedCategory()
        {
            // After BackToCategories, focus goes to the first button inside the selected row's
            // container. With no selected row, or no generated container, nothing is focused.
            var selected = categories?.FirstOrDefault(c => c.IsSelected);
            if (selected == null) return;

            // Walk the generated container's visual tree and focus its first button.
            var container = CategoryList.ItemContainerGenerator.ContainerFromItem(selected);
            FindDescendant<Button>(container)?.Focus();
        }

        private void ContactSupportButton_Click(object sender, RoutedEventArgs e)
        {
            _supportForm.Open(this);
        }

        /// <summary>
        /// Walks visual parents from start up to, but not including, stopAt and returns the first T
        /// found; null start or reaching stopAt gives null.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject start, DependencyObject stopAt) where T : DependencyObject
        {
            for (DependencyObject node = start; node != null && !ReferenceEquals(node, stopAt); node = VisualTreeHelper.GetParent(node))
            {
                if (node is T match) return match;
            }
            return null;
        }

        /// <summary>
        /// Depth-first search that checks each child before descending into it, so the first T in
        /// visual order is returned; a null root gives null.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null) return null;

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T match) return match;

                var nested = FindDescendant<T>(child);
                if (nested != null) return nested;
            }
            return null;
        }

        /// <summary>
        /// Loaded sections merged with this release's bundled notes;
        /// cached until the main content reloads.
        /// </summary>
        private List<HelpSectionData> displaySections;

        /// <summary>
        /// Built lazily on first use and reused until OnContentLoaded resets it to null.
        /// </summary>
        private List<HelpSectionData> DisplaySections =>
            displaySections ?? (displaySections = BuildDisplaySections());

        /// <summary>
        /// The delegates let HelpDisplayComposer read each section's id, order and cards, and build
        /// a new section from a template with a given card list and order. The release-notes
        /// section may be null.
        /// </summary>
        private List<HelpSectionData> BuildDisplaySections()
        {
            // Catalog composition (order + card merge) lives in the model layer.
            return HelpDisplayComposer.Compose<HelpSectionData, HelpCardData>(
                contentLoader.Sections,
                LoadReleaseNotesSection(),
                section => section.Id,
                section => section.Order,
                section => section.Cards,
                (template, cards, order) => template.WithCards(cards, order));
        }

        /// <summary>
        /// Builds the "What's New" section from the bundled release notes,
        /// or returns null when none are available.
        /// </summary>
        private HelpSectionData LoadReleaseNotesSection()
        {
            // With no bundled notes, the page shows only the loaded sections.
            var notes = ZenbeTro.Services.Updates.BundledReleaseNotes.Current;
            if (notes == null) return null;

            var cards = new List<HelpCardJSON>
            {
                new HelpCardJSON
                {
                    // Card ids are fixed, and group cards are numbered by position
                    // (release-notes-0, release-notes-1, and so on), because expandedCards tracks
                    // cards by id.
                    Id = "release-notes-version",
                    Title = "Version " + notes.Version,
                    Content = string.IsNullOrWhiteSpace(notes.Date) ? "Current release" : "Released " + notes.Date,
                    Style = "success",
                    Subsections = null
                }
            };
            // Each group's items become bulleted lines, so items "A" and "B" give "• A\n• B". Null
            // Items gives empty content.
            cards.AddRange(notes.Groups.Select((group, index) => new HelpCardJSON
            {
                Id = $"release-notes-{index}",
                Title = group.Title,
                Content = string.Join("\n", (group.Items ?? new List<string>()).Select(item => "• " + item)),
                Style = group.Style,
                Subsections = null
            }));

            // Order 6 sets where this section sorts among the loaded sections.
            return new HelpSectionData(new HelpSectionJSON
            {
                Id = "releaseNotes",
                Title = "What's New",
                SystemImage = "sparkles",
                Gradient = new List<string> { "purple", "pink" },
                Order = 6,
                Cards = cards,
                Subsections = null
            });
        }

        /// <summary>
        /// Subsection rows use the same icon and first/last gradient colors as category rows.
        /// </summary>
        private SubsectionViewModel CreateSubsectionViewModel(HelpSectionData subsection)
        {
            return new SubsectionViewModel
            {
                Section = subsection,
                Title = subsection.Title,
                Icon = GetIconForSystemImage(subsection.SystemImage),
                GradientStart = subsection.Gradient.FirstOrDefault(),
                GradientEnd = subsection.Gradient.LastOrDefault()
            };
        }

        /// <summary>
        /// Horizontal gradient brush for section titles (section.gradient colors).
        /// Null when the section has no gradient, leaving the theme foreground in place.
        /// </summary>
        private static Brush BuildGradientTextBrush(List<Color> colors)
        {
            // Null or empty colors return null, so DisplaySection keeps the theme foreground.
            if (colors == null || colors.Count == 0) return null;

            // Runs left to right along the vertical middle using only the first and last colors; a
            // single color gives both stops the same color, so the fill is solid.
            var brush = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
            brush.GradientStops.Add(new GradientStop(colors.First(), 0));
            brush.GradientStops.Add(new GradientStop(colors.Last(), 1));
            // Freezing makes the brush unmodifiable, so WPF need not track changes to it.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Lowercases the symbol name and maps it to a display glyph, so "Clock" matches "clock";
        /// null or unmatched names give a bullet.
        /// </summary>
        private string GetIconForSystemImage(string systemImage)
        {
            return systemImage?.ToLower() switch
            {
                "sparkles" or "star.fill" => "✨",
                "play.circle.fill" or "playcircle" => "▶",
                "battery.100.bolt" or "battery100" => "🔋",
                "lightning" or "bolt.circle" => "⚡",
                "thermometer" or "thermometer.sun.fill" => "🌡",
                "clock.fill" or "clock" => "🕐",
                "timer" => "⏲",
                "cloud.fill" or "cloud" => "☁",
                "cpu.fill" or "cpu" => "💻",
                "wrench.fill" or "wrench" => "🔧",
                "questionmark.circle" or "questionmark" => "❓",
                "checkmark.shield" => "✓",
                "gear.circle" or "gear" => "⚙",
                "slider.horizontal.3" => "☰",
                "antenna.radiowaves.left.and.right" => "📡",
                "atom" => "⚛",
                "chart.line.uptrend.xyaxis" => "📈",
                "chart.bar.fill" => "📊",
                "waveform" or "waveform.path.ecg" => "〰",
                "exclamationmark.shield" => "⚠",
                "gearshape.2" => "⚙",
                "slider.horizontal.below.rectangle" => "🎚",
                "arrow.triangle.2.circlepath" => "🔄",
                "exclamationmark.triangle" => "⚠",
                "shield.checkered" => "🛡",
                "sensor.tag.radiowaves.forward" => "📡",
                "sun.max.fill" => "☀",
                _ => "•"
            };
        }

        /// <summary>
        /// Sidebar row state; IsSelected and IsExpanded raise PropertyChanged so rows restyle in
        /// place when selection or sidebar width changes, without rebuilding the list.
        /// </summary>
        public class CategoryViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Starts expanded to match the page's initial isSidebarExpanded.
            /// </summary>
            private bool _isExpanded = true;
            private bool _isSelected;
            private bool _showTitle = true;

            public HelpSectionData Section { get; set; }
            public string Title { get; set; }
            public string Icon { get; set; }
            public Color GradientStart { get; set; }
            public Color GradientEnd { get; set; }

            public bool IsSelected
            {
                get => _isSelected;
                set { _isSelected = value; OnPropertyChanged(); }
            }

            public bool IsExpanded
            {
                get => _isExpanded;
                set { _isExpanded = value; OnPropertyChanged(); }
            }

            public bool ShowTitle
            {
                get => _showTitle;
                set { _showTitle = value; OnPropertyChanged(); }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Card state for one render; only IsExpanded changes after creation, so it alone raises
        /// PropertyChanged.
        /// </summary>
        public class CardViewModel : INotifyPropertyChanged
        {
            private bool _isExpanded;

            public HelpCardData Card { get; set; }
            public string Title { get; set; }
            public string Content { get; set; }
            public Color StyleColor { get; set; }
            public string StyleIcon { get; set; }
            public bool HasSubsections { get; set; }
            /// <summary>
            /// Defaults to an empty list so bindings see no rows rather than null when a card has
            /// none.
            /// </summary>
            public List<SubsectionViewModel> Subsections { get; set; } = new List<SubsectionViewModel>();

            public bool IsExpanded
            {
                get => _isExpanded;
                set { _isExpanded = value; OnPropertyChanged(); }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Fixed after creation and replaced on each render, so no change notification is needed.
        /// </summary>
        public class SubsectionViewModel
        {
            public HelpSectionData Section { get; set; }
            public string Title { get; set; }
            public string Icon { get; set; }
            public Color GradientStart { get; set; }
            public Color GradientEnd { get; set; }
        }
    }
}
