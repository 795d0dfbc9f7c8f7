/*
 * A modal prompt prefilled with the current name. The task from ShowDialogAsync completes with the
 * typed text on confirm or an empty string on cancel, and is canceled if the window closes any
 * other way. All window work goes through the dispatcher.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZenbeTro.Extensions;

namespace ZenbeTro.Dialogs;

public partial class RenameSysanixDialog : Window, IDialog<string>
{
    private readonly TaskCompletionSource<string> _taskCompletionSource = new TaskCompletionSource<string>();

    public RenameSysanixDialog(Window owner, string currentDeviceName)
    {
        SafeInvoke(() =>
        {
            InitializeComponent();
            InputTextComponent.Text = currentDeviceName;
            // The window stays hidden until ShowDialogAsync makes it visible.
            Visibility = Visibility.Hidden;
            Owner = owner;
            // Ensure taskCompletionSource is canceled if the dialog is closed prematurely
            Closed += delegate { _taskCompletionSource.TrySetCanceled(); };
        });
    }

    public Task<string> ShowDialogAsync()
    {
        SafeInvoke(() => { Visibility = Visibility.Visible; ShowDialog(); });
        return _taskCompletionSource.Task;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // The result is set before Close, so the TrySetCanceled call in Closed then does nothing.
        SafeInvoke(() => { _taskCompletionSource.TrySetResult(InputTextComponent.Text); Close(); });
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        SafeInvoke(() => { _taskCompletionSource.TrySetResult(""); Close(); });
    }

    private void SafeInvoke(Action action) => Dispatcher.SafeInvoke(action);
}
