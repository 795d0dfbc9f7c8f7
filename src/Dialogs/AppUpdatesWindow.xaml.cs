using System.Windows;
using ZenbeTro.Services.Layout;

namespace ZenbeTro.Dialogs
{
    /// <summary>
    /// App updates window (tray, update toasts): the updater's status, its action button, the
    /// update preferences and the release notes. The notes are opened when asked, and limited to
    /// the installed version's notes after an update has installed.
    /// </summary>
    public partial class AppUpdatesWindow : Window
    {
        private readonly bool showNotes;

        public AppUpdatesWindow(bool showNotes, bool installedNotesOnly)
        {
            InitializeComponent();
            DialogWindowFit.Attach(this);
            this.showNotes = showNotes;
            UpdatesSection.InstalledNotesOnly = installedNotesOnly;
        }

        private void AppUpdatesWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (showNotes)
                UpdatesSection.ShowReleaseNotes();
        }

        private void Done_Click(object sender, RoutedEventArgs e) => Close();
    }
}
