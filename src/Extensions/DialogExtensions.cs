using ZenbeTro.Dialogs;
using ZenbeTro.Helpers;
using System.Windows;
using System.Windows.Controls;

namespace ZenbeTro.Extensions
{
    public static class DialogExtensions
    {
        /// <summary>
        /// Shows a yes/no dialog on the page's dispatcher and waits for the answer. Every
        /// path resolves: a missing window or a dispatch that never ran answers false, and
        /// the false fallback never overrides an answer the dialog already gave.
        /// </summary>
        public static async Task<bool> AskYesNoDialog(this Page page, string question)
        {
            // Completed from several paths; TrySetResult keeps the first answer and ignores the
            // rest.
            var taskCompletionSource = new TaskCompletionSource<bool>();
            try
            {
                await page.Dispatcher.SafeInvokeAsync(async () =>
                {
                    var window = Window.GetWindow(page);
                    if (window == null)
                    {
                        LoggingHelper.Log("Window was null");
                        taskCompletionSource.TrySetResult(false);
                        return;
                    }

                    var dialog = new ConfirmationDialog(window, question);
                    var response = await dialog.ShowDialogAsync();
                    taskCompletionSource.TrySetResult(response);
                });
            }
            finally
            {
                // Runs after the dispatch returns or throws; if the dialog already answered this
                // is a no-op, otherwise the caller gets false instead of waiting forever.
                taskCompletionSource.TrySetResult(false);
            }
            // Any exception from the dispatch still propagates, because the finally block does not
            // swallow it.
            return await taskCompletionSource.Task;
        }
    }
}
