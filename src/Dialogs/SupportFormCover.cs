using ZenbeTro.Helpers;
using System.Windows;

namespace ZenbeTro.Dialogs
{
    // Opens and closes the in-app support form. Independent of which app view is active
    // because it is presented by the shell, above whatever is currently shown.
    public sealed class SupportFormCover
    {
        private SupportFormView? _form;
        private MainWindow? _shell;

        public bool IsOpen => _form != null;

        public void Open(DependencyObject host)
        {
            // A second Open while a form is held does nothing.
            if (_form != null) return;

            try
            {
                if (Window.GetWindow(host) is not MainWindow shell)
                {
                    LoggingHelper.Log("SupportFormCover: no shell window to host the cover", nameof(SupportFormCover));
                    return;
                }

                // The shell owns a single cover surface. Another holder already being
                // presented means this request raced a different one; do not displace it.
                if (shell.IsShellCoverPresented) return;

                var form = new SupportFormView();
                form.Dismissed += OnFormDismissed;
                _form = form;
                // Both fields are set before presenting so that a dismissal raised during
                // PresentShellCover can already clear them.
                _shell = shell;

                shell.PresentShellCover(form);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("SupportFormCover: open failed: " + ex.Message, nameof(SupportFormCover));
                // Cleared so a failed open does not leave IsOpen true and block later attempts.
                _form = null;
                _shell = null;
            }
        }

        public void Close()
        {
            var form = _form;
            var shell = _shell;
            // Fields are cleared before dismissing so that a re-entrant Dismissed event or a
            // repeated Close does nothing.
            _form = null;
            _shell = null;

            if (form == null) return;

            // Unsubscribed first so that dismissing the cover cannot route back into Close through
            // this handler.
            form.Dismissed -= OnFormDismissed;

            try
            {
                shell?.DismissShellCover(form);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("SupportFormCover: dismiss failed: " + ex.Message, nameof(SupportFormCover));
            }
        }

        private void OnFormDismissed() => Close();
    }
}
