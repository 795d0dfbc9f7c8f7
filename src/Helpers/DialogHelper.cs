/*
 * Shows a yes/no confirmation dialog over the main window on the application's dispatcher and
 * returns the user's choice as a task. It returns false when there is no dispatcher or main
 * window.
 */
using ZenbeTro.Dialogs;
using ZenbeTro.Extensions;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace ZenbeTro.Helpers;

public static class DialogHelper
{
    public static async Task<bool> AskYesNoDialog(string question)
    {
        var tcs = new TaskCompletionSource<bool>();

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null) return false;

        try
        {
            await dispatcher.SafeInvokeAsync(async () =>
            {
                var window = System.Windows.Application.Current.MainWindow;
                if (window is null)
                {
                    LoggingHelper.Log("Window was null");
                    tcs.TrySetResult(false);
                    return;
                }

                var dialog = new ConfirmationDialog(window, question);

                var result = await dialog.ShowDialogAsync();
                tcs.TrySetResult(result);
            });
        }
        finally
        {
            // Completes the task with false only if no result was set before this point, so the
            // await below cannot hang; TrySetResult keeps whichever result arrives first.
            tcs.TrySetResult(false);
        }

        return await tcs.Task;
    }
}
