using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using ZenbeTro.Managers;
using ZenbeTro.Services.Logs;

namespace ZenbeTro.Dialogs;

public partial class LogsView : UserControl
{
    public event Action? Dismissed;

    /// <summary>
    /// Bytes kept from the end of a large log: 524288 is 512 KB. A file longer than this is shown
    /// only in part, and the meta line says so.
    /// </summary>
    private const long TailLimit = 524288L;

    private readonly string _directory;

    private readonly DispatcherTimer _viewerTimer = new()
    {
        Interval = TimeSpan.FromSeconds(3),
    };

    private int _listRequest;
    private IReadOnlyList<LogFileEntry> _files = Array.Empty<LogFileEntry>();
    private string? _viewedName;
    private LogFileEntry? _viewedEntry;
    private int _viewerSession;
    private bool _readingViewer;
    private bool _followTail;

    public LogsView() : this(LogFileCatalog.DefaultDirectory)
    {
    }

    internal LogsView(string directory)
    {
        _directory = directory;
        InitializeComponent();

        // Re-read the open log as it grows while the user is watching it.
        _viewerTimer.Tick += async (_, _) => await RefreshViewerAsync();

        // Keyboard scrolling moves the scrollbar directly, not only the mouse wheel.
        ViewerText.AddHandler(ScrollBar.ScrollEvent,
            new ScrollEventHandler(ViewerScrollbar_Scroll));
        // Reflowing text shortens the extent at a constant offset, which looks like an
        // upward move even though nothing the user controls caused it.
        ViewerText.SizeChanged += ViewerText_SizeChanged;

        // The catalogue is read only while this panel is actually shown.
        Loaded += async (_, _) => await ShowListAsync();
        Unloaded += (_, _) =>
        {
            // A read still running when this panel closes must not repaint a stale list
            // when it eventually finishes.
            _listRequest++;
            // Stops the viewer timer, so a detached panel does not keep reading the file every few
            // seconds.
            CloseViewerSession();
        };
    }

    /// <summary>
    /// The tail-read session is separate from <see cref="_listRequest"/>: that one
    /// only guards the list, so a list refresh does not orphan an open viewer.
    /// Bumping this field invalidates anything still running for the viewer.
    /// </summary>
    private void CloseViewerSession()
    {
        // Bump the session first, so every read or posted callback still pending sees a mismatch
        // and drops its result.
        _viewerSession++;
        _viewerTimer.Stop();
        _viewedName = null;
        _viewedEntry = null;
        _readingViewer = false;
    }

    // ------------------------------------------------------------------
    // Screens
    // ------------------------------------------------------------------

    private Task ShowListAsync()
    {
        CloseViewerSession();
        ViewerText.Clear();
        ViewerPane.Visibility = Visibility.Collapsed;
        ListPane.Visibility = Visibility.Visible;

        HeaderTitle.Text = "Logs";
        HeaderSubtitle.Text = "Debug logs from Sysanix sessions";
        HeaderIcon.Stroke = (System.Windows.Media.Brush)FindResource("LogsHeaderGradient");
        // Move focus back to the Back button so that Escape and F5 still reach this panel after
        // the viewer text is cleared.
        BackButton.Focus();
        SetStatus(string.Empty);
        return ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // A single running flag would stop a refresh restarting while the first scan is
        // still blocked on slow network storage; the counter invalidates it instead.
        int request = ++_listRequest;

        FileLoggingToggle.IsChecked = LoggerManager.FileLoggingEnabled;
        // The loading text appears only when there is no earlier listing. A refresh keeps the old
        // rows on screen until the new scan arrives.
        LoadingList.Visibility = _files.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyState.Visibility = Visibility.Collapsed;

        IReadOnlyList<LogFileEntry> files;
        try
        {
            files = await Task.Run(() => LogFileCatalog.Scan(_directory));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed refresh must not look like an empty folder.
            if (request != _listRequest || !IsLoaded) return;
            LoadingList.Visibility = Visibility.Collapsed;
            SetStatus("Could not load log files: " + ex.Message);
            return;
        }

        // A newer request, or the viewer taking over, owns the panel now.
        if (request != _listRequest || !IsLoaded || _viewedName != null) return;

        _files = files;
        LoadingList.Visibility = Visibility.Collapsed;
        bool any = _files.Count > 0;
        // Each row carries the file name. The buttons bind it as their Tag, and the click handlers
        // look the file up by that name.
        FileList.ItemsSource = files.Select(f => new LogRow(f.Name, DisplayName(f), DetailFor(f))).ToList();
        FileList.Visibility = SummaryBar.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        EmptyState.Visibility = any ? Visibility.Collapsed : Visibility.Visible;

        bool enabled = LoggerManager.FileLoggingEnabled;
        EmptyTitle.Text = enabled ? "No Log Files" : "File Logging Disabled";
        EmptyText.Text = enabled
            ? "Log files will appear here as Sysanix records debug information."
            : "File logging is currently disabled. Enable it above to start saving debug information to files for troubleshooting.";
        // Plural only for counts other than one, for example "1 Log File" and "3 Log Files". Zero
        // never shows here because the summary bar is hidden when there are no files.
        SummaryCount.Text = $"{files.Count} Log File{(files.Count == 1 ? string.Empty : "s")}";
        SummarySize.Text = "Total size: " + LogFileCatalog.FormatSize(LogFileCatalog.TotalBytes(files));
    }

    private static string DisplayName(LogFileEntry file)
        => file.CreatedUtc is DateTime created ? $"Session {created.ToLocalTime():dd MMM HH:mm}" : file.Name;

    private static string DetailFor(LogFileEntry file)
    {
        // Files with no creation time fall back to their last write time, so every row still gets
        // a date.
        var created = (file.CreatedUtc ?? file.LastWriteUtc).ToLocalTime();
        // Dates are compared in local time, so "Today" and "Yesterday" follow the user's calendar
        // day rather than UTC.
        var day = created.Date == DateTime.Today ? "Today"
            : created.Date == DateTime.Today.AddDays(-1) ? "Yesterday"
            : created.ToString("d MMM yyyy");
        return $"{day} · {LogFileCatalog.FormatSize(file.Length)} · {created:HH:mm:ss}";
    }

    // ------------------------------------------------------------------
    // List actions
    // ------------------------------------------------------------------

    private async void FileLoggingToggle_Click(object sender, RoutedEventArgs e)
    {
        LoggerManager.SetFileLoggingEnabled(FileLoggingToggle.IsChecked == true);
        await ReloadAsync();
    }

    private async void RefreshList_Click(object sender, RoutedEventArgs e)
    {
        SetStatus(string.Empty);
        await ReloadAsync();
    }

    private async void Back_Click(object sender, RoutedEventArgs e) => await BackAsync();

    private Task BackAsync()
    {
        // Back first leaves the viewer for the list. Only on the list does it close the panel.
        if (_viewedName != null) return ShowListAsync();
        Dismissed?.Invoke();
        return Task.CompletedTask;
    }

    private async void LogsView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape and F5 act while a log is open as well as on the list, and override
        // anything focused in the viewer.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            await BackAsync();
        }
        else if (e.Key == Key.F5)
        {
            e.Handled = true;
            // On the list, F5 rescans the folder. In the viewer it forces a re-read even when the
            // file looks unchanged.
            if (_viewedName == null) await ReloadAsync();
            else await RefreshViewerAsync(force: true);
        }
        else if (ViewerText.IsKeyboardFocusWithin
            && e.Key is Key.PageUp or Key.Home or Key.Up)
        {
            // Keys that move the view upwards pause auto-follow.
            PauseFollow();
        }
    }

    // ------------------------------------------------------------------
    // The log viewer
    // ------------------------------------------------------------------

    private async void ViewFile_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the file name bound from the row. A button without a string Tag does
        // nothing.
        if (sender is Button { Tag: string name }) await OpenViewerAsync(name);
    }

    private async Task OpenViewerAsync(string name)
    {
        var file = _files.FirstOrDefault(entry => entry.Name == name);
        // The name may no longer be in the current listing, for example after a delete. In that
        // case stay on the list.
        if (file == null) return;

        // Invalidate any list scan still in flight. Its result would otherwise replace the list
        // while the viewer owns the panel.
        _listRequest++;
        CloseViewerSession();
        _viewedName = name;
        _followTail = true;

        HeaderTitle.Text = "Log Viewer";
        HeaderSubtitle.Text = DisplayName(file);
        HeaderIcon.Stroke = (System.Windows.Media.Brush)FindResource("ViewerHeaderGradient");
        ViewerName.Text = name;
        ViewerMeta.Text = DetailFor(file);
        FollowButton.Visibility = Visibility.Collapsed;

        ListPane.Visibility = Visibility.Collapsed;
        ViewerPane.Visibility = Visibility.Visible;
        SetStatus(string.Empty);
        ShowViewerMessage("Loading log file…");
        BackButton.Focus();

        var session = _viewerSession;
        await RefreshViewerAsync();
        // Start polling only if this session is still the current one. Going back, or opening
        // another file during the first read, must not leave the timer running for a closed
        // viewer.
        if (session == _viewerSession) _viewerTimer.Start();
    }

    private async void RefreshViewer_Click(object sender, RoutedEventArgs e)
        => await RefreshViewerAsync(force: true);

    private async Task RefreshViewerAsync(bool force = false)
    {
        var name = _viewedName;
        // This flag keeps timer ticks from starting a second read while one is still running. A
        // forced refresh that arrives during a read is dropped, not queued.
        if (name == null || _readingViewer) return;
        var session = _viewerSession;
        var previous = _viewedEntry;
        _readingViewer = true;
        try
        {
            var (entry, text) = await Task.Run(() =>
            {
                var found = LogFileCatalog.Find(_directory, name);
                // The timer arrives here every few seconds; comparing the entry against
                // the last read stops an idle open file from re-reading 512 KB that
                // cannot have changed.
                var shouldRead = found != null && (force || found != previous);
                return (found, shouldRead ? LogFileCatalog.ReadTail(_directory, name) : null);
            });

            // Closed, or opened another file, while this read ran.
            if (session != _viewerSession) return;

            if (entry == null)
            {
                // Clearing the last entry means that if the file comes back, the next tick sees it
                // as changed and reads it again.
                _viewedEntry = null;
                ShowViewerMessage("Error Loading Log", "This log file is no longer available.", error: true);
                return;
            }

            if (text == null) return; // Unchanged: nothing to repaint or re-measure.

            _viewedEntry = entry;
            ViewerMeta.Text = DetailFor(entry) + (entry.Length > TailLimit
                ? " · Showing the newest " + LogFileCatalog.FormatSize(TailLimit) : string.Empty);
            ApplyViewerText(text, session);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            if (session != _viewerSession) return;
            // As above: with no remembered entry, the next tick retries the read rather than
            // skipping it as unchanged.
            _viewedEntry = null;
            ShowViewerMessage("Error Loading Log", ex.Message, error: true);
        }
        finally
        {
            // A newer session already reset the flag and may be reading now.
            if (session == _viewerSession) _readingViewer = false;
        }
    }

    private void ShowViewerMessage(string title, string detail = "", bool error = false)
    {
        ViewerText.Visibility = Visibility.Collapsed;
        ViewerErrorIcon.Visibility = error ? Visibility.Visible : Visibility.Collapsed;
        ViewerMessageTitle.Text = title;
        ViewerMessageDetail.Text = detail;
        ViewerMessage.Visibility = Visibility.Visible;
    }

    private void ApplyViewerText(string text, int session)
    {
        // Record the reader's place before changing anything: assigning Text resets the
        // caret and the scroll position. Neither value is used in follow mode, which
        // pins to the end.
        var offset = ViewerText.VerticalOffset;
        int anchor = ViewerText.SelectionStart;
        int length = ViewerText.SelectionLength;

        ViewerMessage.Visibility = Visibility.Collapsed;
        ViewerText.Visibility = Visibility.Visible;
        // Identical text needs no repaint. Returning here also leaves the caret and scroll
        // position exactly as the user left them.
        if (ViewerText.Text == text) return;

        ViewerText.Text = text;
        if (!_followTail)
        {
            // The new text can be shorter than the old, so clamp the selection to it. For example,
            // an anchor of 900 in 500 characters gives start 500 and length 0.
            int start = Math.Min(anchor, text.Length);
            ViewerText.Select(start, Math.Min(length, text.Length - start));
        }

        // Scrolling is posted at Loaded priority so that it runs after layout has measured the new
        // text. Scrolling straight away would use the old extent.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // The file may have been closed or switched before this callback runs.
            if (session != _viewerSession) return;
            if (_followTail) ViewerText.ScrollToEnd();
            else ViewerText.ScrollToVerticalOffset(offset);
        });
    }

    private void ViewerText_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Narrowing or widening the window changes how many lines the same characters
        // occupy. In follow mode the user asked to be at the very bottom, so correct
        // that; elsewhere leave them where they were.
        if (!_followTail || _viewedName == null || !ViewerText.IsVisible) return;
        var session = _viewerSession;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // Both values are checked again because the user may have closed the viewer or paused
            // following between the post and this call.
            if (session == _viewerSession && _followTail) ViewerText.ScrollToEnd();
        });
    }

    private void ViewerText_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Scrolling up with the wheel pauses following.
        if (e.Delta > 0) PauseFollow();
    }

    private void ViewerScrollbar_Scroll(object sender, ScrollEventArgs e)
    {
        // Moving the vertical scrollbar anywhere above its end pauses following.
        if (e.OriginalSource is ScrollBar bar && bar.Orientation == Orientation.Vertical
            && e.NewValue < bar.Maximum)
        {
            PauseFollow();
        }
    }

    private void PauseFollow()
    {
        // When all the text fits in the viewport there is no scrollbar to move away from the end.
        // Upward keys and the wheel then leave following on.
        if (!_followTail || ViewerText.ExtentHeight <= ViewerText.ViewportHeight) return;
        _followTail = false;
        FollowButton.Visibility = Visibility.Visible;
    }

    private void Follow_Click(object sender, RoutedEventArgs e)
    {
        _followTail = true;
        FollowButton.Visibility = Visibility.Collapsed;
        ViewerText.ScrollToEnd();
        ViewerText.Focus();
    }

    // ------------------------------------------------------------------
    // Export and delete
    // ------------------------------------------------------------------

    private void ExportViewed_Click(object sender, RoutedEventArgs e)
        => ExportLog(_viewedName);

    private void ExportFile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string name }) ExportLog(name);
    }

    private void ExportLog(string? name)
    {
        // The name is null when no log is open in the viewer, so there is nothing to export.
        if (string.IsNullOrEmpty(name)) return;
        SaveFileDialog dialog = new()
        {
            Title = "Save a copy of the log",
            FileName = name,
            DefaultExt = ".txt",
            Filter = "Log files (*.txt)|*.txt|All files (*.*)|*.*",
        };
        // Owning the dialog by this panel's window keeps it modal to the app. Cancelling leaves
        // the status line unchanged.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            LogFileCatalog.CopyTo(_directory, name, dialog.FileName);
            Helpers.LoggingHelper.Log("A log file was exported by the user", nameof(LogsView));
            SetStatus("Saved a copy of " + name + ".");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            SetStatus("Could not save the copy: " + ex.Message);
        }
    }

    private async void DeleteFile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string name }) return;
        var file = _files.FirstOrDefault(f => f.Name == name);
        // Only files in the current listing can be deleted from here. The size in the prompt comes
        // from that listing.
        if (file == null) return;
        if (!await Helpers.DialogHelper.AskYesNoDialog(
            $"This will permanently delete \"{name}\" ({LogFileCatalog.FormatSize(file.Length)}). This action cannot be undone."))
        {
            return;
        }
        // A false result is reported as the file being in use, and the reload that follows shows
        // whatever remains.
        var deleted = LogFileCatalog.TryDelete(_directory, name);
        Helpers.LoggingHelper.Log(deleted ? "A log file was deleted by the user" : "A log file could not be deleted (in use)", nameof(LogsView));
        SetStatus(deleted ? "Deleted " + name + "." : name + " is in use and was not deleted.");
        await ReloadAsync();
    }

    private async void DeleteAll_Click(object sender, RoutedEventArgs e)
    {
        var count = _files.Count;
        // An empty listing gives nothing to confirm, so no prompt is shown.
        if (count == 0) return;
        if (!await Helpers.DialogHelper.AskYesNoDialog(
            $"This will permanently delete all {count} log file{(count == 1 ? string.Empty : "s")} in this app's logs folder. Nothing outside that folder is touched. This action cannot be undone."))
        {
            return;
        }
        // Rescan what the folder actually holds rather than deleting _files, the listing
        // on screen, which may be out of date.
        int failed;
        // Files that appeared after the last listing are deleted too. Failures are only counted,
        // so one locked file does not stop the rest.
        try
        {
            failed = await Task.Run(() =>
            {
                var notDeleted = 0;
                foreach (var entry in LogFileCatalog.Scan(_directory))
                {
                    if (!LogFileCatalog.TryDelete(_directory, entry.Name)) notDeleted++;
                }
                return notDeleted;
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus("Could not delete log files: " + ex.Message);
            return;
        }
        Helpers.LoggingHelper.Log($"User deleted all log files ({failed} could not be deleted)", nameof(LogsView));
        await ReloadAsync();
        // The status is set after the reload so the outcome message stays visible once the new
        // listing is on screen.
        SetStatus(failed == 0
            ? "All log files were deleted."
            : $"{failed} log file{(failed == 1 ? string.Empty : "s")} in use and not deleted.");
    }

    private void SetStatus(string text)
    {
        StatusText.Text = text;
        StatusText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    public sealed record LogRow(string Name, string Title, string Detail)
    {
        /// <summary>
        /// These labels give each row's buttons distinct names for screen readers and tooltips,
        /// instead of every row reading "Save" or "Delete".
        /// </summary>
        public string OpenLabel => "Open " + Title;
        public string ExportLabel => "Save a copy of " + Title;
        public string DeleteLabel => "Delete " + Title;
    }
}
