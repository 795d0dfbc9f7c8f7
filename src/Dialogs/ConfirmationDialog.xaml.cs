/*
 * Shows a modal yes/no prompt and reports the answer through a task. The constructor sets up the
 * window on its dispatcher, ShowDialogAsync opens it and returns the task, and the Yes and No
 * handlers complete the task before closing. Closing the window any other way completes it with
 * false.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using ZenbeTro.Extensions;

namespace ZenbeTro.Dialogs
{
    public partial class ConfirmationDialog : Window, IDialog<bool>
    {
        private readonly TaskCompletionSource<bool> _taskCompletionSource = new TaskCompletionSource<bool>();

        public ConfirmationDialog(
            Window owner,
            string description)
        {
            this.Dispatch(() =>
            {
                this.InitializeComponent(); // XAML must run on STA + dispatcher thread
                this.Description.Text = description;
                this.Owner = owner;
                // TrySetResult keeps only the first result, so after Yes this false is ignored,
                // while closing by other means yields false.
                this.Closed += (sender, e) => this._taskCompletionSource.TrySetResult(false);
            });
        }

        public Task<bool> ShowDialogAsync()
        {
            this.Dispatch(() =>
            {
                this.Visibility = Visibility.Visible;
                this.ShowDialog();
            });
             
            return this._taskCompletionSource.Task;
        }

private bool responded = false;

private void YesButtonClick(object sender, RoutedEventArgs e)
{
  // Set on the first click, so a later click on either button returns here and does nothing.
  if (responded)
    return;

  responded = true;

  Dispatch(() => {
_taskCompletionSource.TrySetResult(true);
Close();
  });
}

private void NoButtonClick(object sender, RoutedEventArgs e)
{
  if (responded)
    return;

  responded = true;

  Dispatch(() =>
  {
    _taskCompletionSource.TrySetResult(false);
    Close();
  });
}


        private void Dispatch(Action action)
        {
            Dispatcher.SafeInvoke(action);
        }
    }
}
