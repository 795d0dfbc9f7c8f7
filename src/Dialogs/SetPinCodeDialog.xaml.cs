/*
 * Modal PIN-entry window whose outcome is delivered through a TaskCompletionSource: Confirm
 * completes it with the entered text, Cancel with an empty string, and any other close cancels the
 * task. Every UI step is routed through Dispatch so it runs via the window's Dispatcher.
 */
using ZenbeTro.Extensions;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace ZenbeTro.Dialogs
{
    public partial class SetPinCodeDialog : Window, IDialog<string>
    {
        private readonly TaskCompletionSource<string> _taskCompletionSource = new();
        /// <summary>
        /// Matches any character other than a digit, '.' or '-'; typed text containing one is
        /// swallowed, so '7' passes and 'a' is blocked.
        /// </summary>
        private static readonly Regex _regex = new("[^0-9.-]+");

        public SetPinCodeDialog(Window owner, string currentPINCode)
        {
            Dispatch(() =>
            {
                InitializeComponent();
                InputTextComponent.Text = currentPINCode;
                Visibility = Visibility.Collapsed;
                Owner = owner;

                Closed += (sender, e) =>
                {
                    // After Confirm or Cancel the task is already complete, so this takes effect
                    // only when the window is closed some other way.
                    _taskCompletionSource.TrySetCanceled();
                };
            });
        }

        public Task<string> ShowDialogAsync()
        {
            Dispatch(() =>
            {
                Visibility = Visibility.Visible;
                ShowDialog();
            });

            return _taskCompletionSource.Task;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            Dispatch(() =>
            {
                // Only a minimum is enforced: '123' is rejected and the dialog stays open, while
                // four or more characters are accepted.
                if (InputTextComponent.Text.Length < 4)
                {
                    _ = MessageBox.Show("Invalid PIN code length. Please introduce 4 digits");
                    return;
                }

                _ = _taskCompletionSource.TrySetResult(InputTextComponent.Text);
                Close();
            });
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Dispatch(() =>
            {
                _ = _taskCompletionSource.TrySetResult("");
                Close();
            });
        }

        private void Dispatch(Action action)
        {
            _ = Dispatcher.SafeInvoke(action);
        }

        private void InputTextComponent_PreviewTextInput(object sender, TextCompositionEventArgs e)
            => e.Handled = _regex.IsMatch(e.Text);
    }
}
