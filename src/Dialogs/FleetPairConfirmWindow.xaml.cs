/*
 * Asks the user to confirm pairing this PC with a fleet destination. The constructor picks one of
 * three presentations: a one-button notice when pairing isn't possible, a warning about replacing
 * the current link when a linked name is given, or a plain pairing prompt. The caller reads
 * DialogResult, which is true only when Confirm is clicked while pairing is allowed.
 */
using System.Windows;
using ZenbeTro.Helpers;
using ZenbeTro.Services.Fleet;

namespace ZenbeTro.Dialogs
{
    public partial class FleetPairConfirmWindow : Window
    {
        /// <summary>
        /// Kept so Confirm_Click can report false in notice mode, where the Confirm button is the
        /// only button shown.
        /// </summary>
        private readonly bool canPair;

        internal FleetPairConfirmWindow(FleetPairProposal proposal, string? linkedName, bool canPair)
        {
            InitializeComponent();
            this.canPair = canPair;
            // IdnHost gives the Unicode form of the host, so an internationalized domain reads
            // naturally in the body text.
            var host = proposal.Destination.IdnHost;

            // Without a connected Sysanix the dialog turns into a single-button notice. Confirm
            // is relabelled OK and marked as cancel, so Enter, Esc and OK all close it with false.
            if (!canPair)
            {
                Heading.Text = "Connect a Sysanix first";
                Body.Text = "Sysanix Fleet can only pair a PC that has connected to a Sysanix. Connect a Sysanix to this PC, then open the pairing link again.";
                CancelButton.Visibility = Visibility.Collapsed;
                ConfirmButton.Content = "OK";
                ConfirmButton.IsCancel = true;
                return;
            }

            // Any non-null name, even an empty one, selects the replace-link wording.
            if (linkedName != null)
            {
                Heading.Text = "Replace this PC's Fleet link?";
                Body.Text =
                    $"This PC is linked to Fleet as {linkedName}. Pairing with {host} replaces that link once the "
                    + "new pairing succeeds. If it fails or you cancel, the current link stays as it is.";
            }
            else
            {
                Heading.Text = "Pair this PC with Sysanix Fleet?";
                Body.Text = $"A link asks to pair this PC with {host}. Pair only if you started this from your Fleet dashboard.";
            }
            ConfirmButton.Content = "Pair";
        }

        /// <summary>
        /// In notice mode canPair is false, so OK ends the dialog exactly as Esc would.
        /// </summary>
        private void Confirm_Click(object sender, RoutedEventArgs e)
            => DialogResult = canPair;

        private void Cancel_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;
    }
}
