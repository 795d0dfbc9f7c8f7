using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using ZenbeTro.Helpers;
using ZenbeTro.Services.Fleet;
using ZenbeTro.Services.Layout;

namespace ZenbeTro.Dialogs
{
    /// <summary>
    /// The Fleet dashboard in an embedded browser. It shows only Fleet web pages; any other address
    /// opens in the user's browser. Sign-in runs in the user's browser and comes back through the
    /// sysanix://fleet/session callback, which opens a signed-in dashboard here.
    /// </summary>
    public partial class FleetDashboardWindow : Window
    {
        private readonly CancellationTokenSource lifetime = new();
        private bool signingIn;
        private bool closed;

        public FleetDashboardWindow()
        {
            InitializeComponent();
            DialogWindowFit.Attach(this);
            // The browser profile lives with the app's other per-user data, not beside the program.
            Dashboard.CreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties
            {
                UserDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenbeTro", "WebView2"),
            };
        }

        private async void FleetDashboardWindow_Loaded(object sender, RoutedEventArgs e) => await OpenDashboardAsync();

        private void FleetDashboardWindow_Closed(object? sender, EventArgs e)
        {
            closed = true;
            lifetime.Cancel();
            Dashboard.Dispose();
        }

        private async void Retry_Click(object sender, RoutedEventArgs e) => await OpenDashboardAsync();

        private async Task OpenDashboardAsync()
        {
            ShowMessage("Opening your Fleet dashboard…", retry: false);
            try
            {
                Uri url = await FleetController.Instance.DashboardUrl(lifetime.Token);
                await Dashboard.EnsureCoreWebView2Async();
                if (closed) return;
                Dashboard.CoreWebView2.NewWindowRequested -= Dashboard_NewWindowRequested;
                Dashboard.CoreWebView2.NewWindowRequested += Dashboard_NewWindowRequested;
                ShowDashboard();
                Dashboard.CoreWebView2.Navigate(url.AbsoluteUri);
            }
            catch (OperationCanceledException) when (closed)
            {
            }
            catch (FleetException ex)
            {
                ShowMessage(ex.Message, retry: true);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                ShowMessage("The Fleet dashboard needs the Microsoft Edge WebView2 Runtime. Install it, then try again.", retry: true);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Fleet dashboard could not open: {ex.Message}");
                ShowMessage("The Fleet dashboard could not be opened. Check your connection and try again.", retry: true);
            }
        }

        /// <summary>
        /// Keeps the window on Fleet pages. Another site opens in the user's browser; a sign-in page
        /// is not shown here but replaced by the browser sign-in.
        /// </summary>
        private void Dashboard_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? uri) || !FleetDashboardSession.IsFleetWebOrigin(uri))
            {
                e.Cancel = true;
                if (uri != null)
                    FleetDashboardSession.OpenBrowser(uri);
                return;
            }
            if (FleetDashboardSession.IsSignIn(uri))
            {
                e.Cancel = true;
                _ = SignInAsync();
            }
        }

        private void Dashboard_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Pop-ups open in the user's browser, never in a second embedded window.
            e.Handled = true;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? uri))
                FleetDashboardSession.OpenBrowser(uri);
        }

        private async Task SignInAsync()
        {
            if (signingIn) return;
            signingIn = true;
            ShowMessage("Sign in to Sysanix in your browser. The dashboard opens here when you are done.", retry: false);
            try
            {
                string token = await FleetDashboardSession.SignInAsync(lifetime.Token);
                if (closed) return;
                ShowDashboard();
                Dashboard.CoreWebView2.Navigate(FleetDashboardSession.DashboardUrl(token).AbsoluteUri);
            }
            catch (OperationCanceledException) when (closed)
            {
            }
            catch (OperationCanceledException)
            {
                ShowMessage("Sign-in took too long. Try again.", retry: true);
            }
            catch (FleetException ex)
            {
                ShowMessage(ex.Message, retry: true);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Fleet sign-in failed: {ex.Message}");
                ShowMessage("Sign-in could not be completed. Try again.", retry: true);
            }
            finally
            {
                signingIn = false;
            }
        }

        private void ShowDashboard()
        {
            MessagePanel.Visibility = Visibility.Collapsed;
            Dashboard.Visibility = Visibility.Visible;
        }

        private void ShowMessage(string message, bool retry)
        {
            if (closed) return;
            Dashboard.Visibility = Visibility.Hidden;
            MessageText.Text = message;
            RetryButton.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
            MessagePanel.Visibility = Visibility.Visible;
        }
    }
}
