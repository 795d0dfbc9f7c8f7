using System.Windows.Navigation;

namespace ZenbeTro.Extensions
{
    /// <summary>
    /// Awaitable navigation: a "the new page is there" continuation keys off the
    /// navigation events themselves.
    /// </summary>
    public static class NavigationServiceExtensions
    {
        public static Task<bool> NavigateAsync(this NavigationService navigationService, object content)
        {
            return NavigateBaseAsync(navigationService, () => navigationService.Navigate(content));
        }

        /// <summary>
        /// The back counterpart of NavigateAsync; resolves false when there is no back entry.
        /// </summary>
        public static Task<bool> BackAsync(this NavigationService navigationService)
        {
            return NavigateBaseAsync(navigationService, () =>
            {
                if (!navigationService.CanGoBack)
                {
                    // No back entry resolves false without touching the journal.
                    return false;
                }
                navigationService.GoBack();
                return true;
            });
        }

        /// <summary>
        /// Resolves true for a Navigated event, false for NavigationStopped and for
        /// every start() that reports false, faults on NavigationFailed, and rethrows
        /// a throwing start after the handlers are detached.
        /// </summary>
        private static Task<bool> NavigateBaseAsync(this NavigationService navigationService, Func<bool> start)
        {
            // Continuations run asynchronously so awaiters never resume inside the navigation
            // event handler.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            void DetachHandlers()
            {
                navigationService.Navigated -= OnNavigated;
                navigationService.NavigationStopped -= OnStopped;
                navigationService.NavigationFailed -= OnFailed;
            }

            void Complete(bool succeeded)
            {
                DetachHandlers();
                // TrySetResult lets a second event after completion pass silently.
                completion.TrySetResult(succeeded);
            }

            void OnNavigated(object sender, NavigationEventArgs args)
            {
                Complete(true);
            }

            void OnStopped(object sender, NavigationEventArgs args)
            {
                Complete(false);
            }

            void OnFailed(object sender, NavigationFailedEventArgs args)
            {
                // Marking the failure handled stops WPF raising it as an unhandled exception; the
                // awaiting caller receives it through the faulted task instead.
                args.Handled = true;
                DetachHandlers();
                completion.TrySetException(args.Exception);
            }

            // Handlers attach before start so a navigation that completes synchronously inside
            // start is not missed.
            navigationService.Navigated += OnNavigated;
            navigationService.NavigationStopped += OnStopped;
            navigationService.NavigationFailed += OnFailed;
            try
            {
                if (!start())
                {
                    // Complete detaches the handlers, so a false start leaves nothing subscribed.
                    Complete(false);
                }
            }
            catch
            {
                // Detach before rethrow so a failed start leaves no handlers that could complete a
                // later unrelated navigation.
                DetachHandlers();
                throw;
            }

            return completion.Task;
        }
    }
}
