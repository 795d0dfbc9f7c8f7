/*
 * Contact form in which Send stays disabled until name, email and message are all non-blank, and
 * the email is then checked locally. SupportContactClient.SendAsync is awaited while every input
 * is locked. A null result counts as success: a confirmation box is shown and the form dismisses.
 * An error string, or a caught network, timeout, JSON or IO exception, is shown in the error panel
 * with the typed text kept. _isSending blocks Cancel and Escape during a send, and _dismissed
 * makes Dismissed fire at most once.
 */
using System;
using System.Net.Mail;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenbeTro.Services;

namespace ZenbeTro.Dialogs;

/// <summary>
/// Support contact form. Escape dismisses it unless a message is being sent.
/// </summary>
public partial class SupportFormView : UserControl
{
    /// <summary>Raised once when the form is dismissed.</summary>
    public event Action Dismissed;

    private bool _isSending;
    private bool _dismissed;

    public SupportFormView()
    {
        InitializeComponent();

        PreviewKeyDown += OnPreviewKeyDown;
        Loaded += OnFormLoaded;
        UpdateSendState();
    }

    private void OnFormLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing means focus moves to NameBox only on the first load, not when the control
        // is loaded again.
        Loaded -= OnFormLoaded;
        NameBox.Focus();
    }

    private void Field_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateSendState();
    }

    private void UpdateSendState()
    {
        // The guard covers a TextChanged handler running while InitializeComponent has not yet
        // assigned SendButton.
        if (SendButton == null) return;
        bool hasName    = !string.IsNullOrWhiteSpace(NameBox.Text);
        bool hasEmail   = !string.IsNullOrWhiteSpace(EmailBox.Text);
        bool hasMessage = !string.IsNullOrWhiteSpace(MessageText.Text);
        SendButton.IsEnabled = hasName && hasEmail && hasMessage && !_isSending;
        NameBox.IsEnabled  = !_isSending;
        EmailBox.IsEnabled = !_isSending;
        MessageText.IsEnabled = !_isSending;
        CancelButton.IsEnabled = !_isSending;
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // Rejects repeated clicks or key presses while a send is already in progress.
        if (_isSending || _dismissed || !SendButton.IsEnabled)
            return;

        string email = EmailBox.Text.Trim();
        if (!MailAddress.TryCreate(email, out MailAddress parsedEmail)
            || parsedEmail.Address != email
            || !parsedEmail.Host.Contains('.'))
        {
            ShowError("Enter a valid email address.");
            EmailBox.Focus();
            return;
        }

        HideError();
        _isSending = true;
        SendLabel.Text = "Sending…";
        UpdateSendState();

        string error;
        try
        {
            error = await SupportContactClient.SendAsync(
                NameBox.Text.Trim(),
                email,
                MessageText.Text.Replace("\r\n", "\n").Trim());
        }
        catch (Exception ex) when (ex is HttpRequestException
            or TaskCanceledException
            or JsonException
            or System.IO.IOException)
        {
            // Only these exception types are turned into a message; any other exception is not
            // caught here.
            error = "Couldn’t confirm delivery. Your message is still here.";
        }
        finally
        {
            // Runs in every outcome, so the inputs are always unlocked again after the await.
            _isSending = false;
            SendLabel.Text = "Send Message";
            UpdateSendState();
        }

        // If the form was dismissed or removed from the tree while the request was pending, the
        // result is dropped without any message.
        if (_dismissed || !IsLoaded) return;

        if (error != null)
        {
            ShowError(error);
            SendButton.Focus();
            return;
        }

        MessageBox.Show(
            Window.GetWindow(this),
            "Sysanix Support will reply to the email address you provided.",
            "Message sent",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        Dismiss();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_isSending) return;
        Dismiss();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        if (_isSending) return;
        Dismiss();
    }

    /// <summary>
    /// Idempotent: a later call does nothing, so Dismissed is raised at most once.
    /// </summary>
    private void Dismiss()
    {
        if (_dismissed) return;
        _dismissed = true;
        Dismissed?.Invoke();
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorPanel.Visibility = Visibility.Visible;
    }

    private void HideError()
    {
        ErrorText.Text = string.Empty;
        ErrorPanel.Visibility = Visibility.Collapsed;
    }
}
