/*
 * Drives a WPF Frame through pages registered by name, and keeps its own stack of the pages it has
 * pushed. Each public navigation is queued behind a one-slot semaphore, so only one runs at a
 * time. Before leaving a page the current page's exit callback runs, and after arriving the
 * target's navigated callback runs. Pages are matched by the runtime type name of the frame's
 * content. A registered name must equal the page class name for the same-page check, BackToPage
 * and the exit callbacks to work.
 */
using ZenbeTro.Extensions;
using ZenbeTro.Helpers;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace ZenbeTro.Managers;

public class NavigationManager : IDisposable
{
    private Frame? _frame;
    private readonly Dictionary<string, PageFactory> _pageFactories = new Dictionary<string, PageFactory>();
    /// <summary>
    /// Holds the pages pushed by successful navigations. Going back needs at least two entries, so
    /// the first page reached is never popped.
    /// </summary>
    private readonly Stack<Page> _navigationStack = new Stack<Page>();
    // Navigation may be requested from background async flows; run one navigation at a time
    private readonly SemaphoreSlim navigationGate = new SemaphoreSlim(1, 1);
    public NavigationManager(Frame frame)
    {
        _frame = frame;
        // The trace handlers are attached only when tracing is on. Dispose detaches them under the
        // same check.
        if (DevelopmentTools.TraceNavigation)
        {
            frame.NavigationStopped += Frame_NavigationStopped;
            frame.Navigated += Frame_Navigated;
            frame.Navigating += Frame_Navigating;
        }
    }

    private void Frame_NavigationStopped(object sender, NavigationEventArgs e)
    {
        LoggingHelper.Log("Navigation stopped");
    }

    private void Frame_Navigated(object sender, NavigationEventArgs e)
    {
        LoggingHelper.Log($"Navigated to {e.Uri} {e.Content}");
    }

    private void Frame_Navigating(object sender, NavigatingCancelEventArgs e)
    {
        LoggingHelper.Log($"Navigating to {e.Uri} {e.Content}");
    }

    public Task NavigateToPage(string pageName)
    {
        return RunNavigationAsync(async () =>
        {
            // Nothing happens if the frame already shows a page of that name or the name is not
            // registered.
            if (_frame?.Content?.GetType().Name == pageName || !_pageFactories.TryGetValue(pageName, out var factory))
                return;

            // The factory is called on every navigation, so each visit gets a new page instance.
            Page? page = factory.PageCreationMethod();
            if (page is null)
                return;

            // The exit callback runs before NavigateAsync, so it runs even if the navigation then
            // fails.
            HandleCurrentPageBeforeNavigation();

            // _frame is checked again after the await because Dispose sets it to null. The page is
            // pushed, and its callback run, only after a successful navigation.
            if (await _frame!.NavigationService.NavigateAsync(page) && _frame != null)
            {
                _navigationStack.Push(page);
                factory.OnPageNavigated?.Invoke();
            }
        });
    }

    public Task Back()
    {
        return RunNavigationAsync(async () =>
        {
            await BackOnePageAsync();
        });
    }

    public Task BackToPage(string pageName)
    {
        return RunNavigationAsync(async () =>
        {
            // Returns at once if no page of that name was pushed. Otherwise it steps back until
            // the frame shows that page, and stops early if a step fails.
            if (!_navigationStack.Any(page => page.GetType().Name == pageName))
                return;

            while (_frame?.Content?.GetType().Name != pageName)
            {
                bool success = await BackOnePageAsync();
                if (!success)
                    break;
            }
        });
    }

    private async Task<bool> BackOnePageAsync()
    {
        // Both the frame journal and the local stack must allow a step, which keeps the stack in
        // step with the journal.
        if (_frame?.CanGoBack != true || _navigationStack.Count < 2)
            return false;

        HandleCurrentPageBeforeNavigation();

        if (await _frame.NavigationService.BackAsync() && _frame != null)
        {
            _navigationStack.Pop();
            return true;
        }

        return false;
    }

    private async Task RunNavigationAsync(Func<Task> operation)
    {
        // The semaphore is released in finally, so a throwing operation does not block later
        // navigations. Once Dispose has cleared _frame, queued operations are skipped.
        await navigationGate.WaitAsync();
        try
        {
            if (_frame != null)
                await operation();
        }
        finally
        {
            navigationGate.Release();
        }
    }

    public void RegisterPage(string pageName, Func<Page> pageConstructor, Action? onPageNavigated = null, Action? onPageExited = null)
    {
        // Dictionary.Add throws ArgumentException if the name is already registered.
        _pageFactories.Add(pageName, new PageFactory()
        {
            PageCreationMethod = pageConstructor,
            OnPageNavigated = onPageNavigated,
            OnPageExited = onPageExited
        });
    }

    /// <summary>
    /// This overload registers a page without callbacks and throws on a duplicate name in the same
    /// way.
    /// </summary>
    public void RegisterPage(string pageName, Func<Page> pageConstructor)
    {
        _pageFactories.Add(pageName, new PageFactory()
        {
            PageCreationMethod = pageConstructor
        });
    }

    public void Dispose()
    {
        // After Dispose, navigation calls still complete but do nothing, because
        // RunNavigationAsync checks _frame.
        _navigationStack.Clear();
        _pageFactories.Clear();
        if (DevelopmentTools.TraceNavigation && _frame != null)
        {
            _frame.NavigationStopped -= Frame_NavigationStopped;
            _frame.Navigated -= Frame_Navigated;
            _frame.Navigating -= Frame_Navigating;
        }
        _frame = null;
    }

    private void HandleCurrentPageBeforeNavigation()
    {
        // Get the current page
        if (_frame!.Content is Page currentPage && _pageFactories.TryGetValue(currentPage.GetType().Name, out var factory))
        {
            // Execute the exit callback if it exists
            factory.OnPageExited?.Invoke();
        }
    }

    private class PageFactory
    {
        public Func<Page> PageCreationMethod { get; set; } = null!;
        public Action? OnPageNavigated { get; set; }
        public Action? OnPageExited { get; set; }
    }
}
