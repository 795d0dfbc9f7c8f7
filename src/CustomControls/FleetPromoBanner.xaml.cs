/*
 * A promotional banner that is visible only while FleetPromoRules.CanOffer allows it, given the
 * fleet link state and whether the offer was dismissed. It re-checks whenever FleetController or
 * ControlUiPreferences reports a change. It subscribes to both on Loaded and unsubscribes on
 * Unloaded, with a flag preventing double subscription. Separately, width changes move the offer
 * text between a side-by-side and a stacked grid position, as decided by ControlLayoutRules.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenbeTro.Extensions;
using ZenbeTro.Pages;
using ZenbeTro.Services.Fleet;
using ZenbeTro.Services.Layout;

namespace ZenbeTro.CustomControls
{
    public partial class FleetPromoBanner : UserControl
    {
        /// <summary>
        /// Keeps Subscribe and Unsubscribe from running twice in a row when Loaded or Unloaded fire
        /// more than once.
        /// </summary>
        private bool subscribed;
        /// <summary>
        /// Null until the first SizeChanged, so the first call always applies a layout.
        /// </summary>
        private bool? stacked;

        public FleetPromoBanner()
        {
            InitializeComponent();
            Loaded += (_, _) => Subscribe();
            Unloaded += (_, _) => Unsubscribe();
            SizeChanged += (_, e) => ApplyLayout(ControlLayoutRules.StacksFleetOffer(e.NewSize.Width));
        }

        // When narrow, stack the offer text below the header band.
        // Restored when the control is wide enough again.
        private void ApplyLayout(bool stack)
        {
            // Skips re-applying grid settings when the mode has not changed.
            if (stacked == stack) return;
            stacked = stack;
            if (stack)
            {
                Grid.SetRow(OfferText, 1);
                Grid.SetColumn(OfferText, 0);
                Grid.SetColumnSpan(OfferText, 3);
                OfferText.Margin = new Thickness(0, 10, 0, 0);
                // Row 1 sizes to the text when stacked and is collapsed to zero height when side
                // by side.
                OfferTextRow.Height = GridLength.Auto;
            }
            else
            {
                Grid.SetRow(OfferText, 0);
                Grid.SetColumn(OfferText, 1);
                Grid.SetColumnSpan(OfferText, 1);
                OfferText.Margin = new Thickness(12, 0, 0, 0);
                OfferTextRow.Height = new GridLength(0);
            }
        }

        public string Body
        {
            get => BodyText.Text;
            set => BodyText.Text = value;
        }

        private void Subscribe()
        {
            if (subscribed) return;
            subscribed = true;
            FleetController.Instance.Changed += OnStateChanged;
            ControlUiPreferences.FleetOfferChanged += OnStateChanged;
            // Sets visibility right away rather than waiting for the first change event.
            Refresh();
        }

        private void Unsubscribe()
        {
            if (!subscribed) return;
            subscribed = false;
            FleetController.Instance.Changed -= OnStateChanged;
            ControlUiPreferences.FleetOfferChanged -= OnStateChanged;
        }

        /// <summary>
        /// Goes through Dispatcher.SafeInvoke before Refresh touches Visibility.
        /// </summary>
        private void OnStateChanged() => Dispatcher.SafeInvoke(Refresh);

        private void Refresh()
        {
            bool show = FleetPromoRules.CanOffer(
                FleetController.Instance.IsLinked,
                ControlUiPreferences.Instance.FleetOfferDismissed);
            // Collapsed rather than Hidden, so the banner takes no layout space.
            Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetUp_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow)?.OpenFleetSetup();
        }

        private void Dismiss_Click(object sender, RoutedEventArgs e)
        {
            // The focused button is about to be hidden, so move focus on to the next element first.
            if (Keyboard.FocusedElement is UIElement focused)
                focused.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            ControlUiPreferences.Instance.DismissFleetOffer();
        }
    }
}
