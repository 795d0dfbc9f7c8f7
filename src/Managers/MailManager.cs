/*
 * Helps the user send a log file by email. It first opens Explorer with the file selected. It then
 * either launches the default mail handler through a mailto link with a prefilled subject, or
 * shows a dialog with the address and subject so the user can write the mail by hand. The subject
 * includes the executing assembly's version.
 */
using System.Windows.Forms;
using ZenbeTro.Dialogs;

namespace ZenbeTro.Managers;

public class MailManager
{
    private static MailManager? _instance;
    public static MailManager Instance {
        get {
            // Uses the same lazy pattern as LoggerManager: the constructor registers the first
            // instance through ??=.
            if (_instance == null) { new MailManager(); }
            return _instance!;
        }
    }

    public MailManager()
    {
        _instance ??= this;
    }

    private string GetApplicationVersion()
    {
        try
        {
            Version? version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Builds a four-part version string. It falls back to "1.0.0" when the assembly has no
            // version or reading it throws.
            return version is null ? "1.0.0" : $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        }
        catch
        {
            return "1.0.0";
        }
    }

    public void SendEmail(string filePath)
    {
        const string emailAddress = "support@mail.example";
        string appVersion = GetApplicationVersion();
        string emailSubject = $"Sysanix for Windows v{appVersion} support";
        // The mailto link carries only the escaped subject and no attachment, which is why the
        // user is asked to attach the file.
        string finalUri = $"mailto:{emailAddress}?subject={Uri.EscapeDataString(emailSubject)}";
        DialogResult result = MessageBox.Show("Do you wish to use the installed mail application?", "Choose mail option", MessageBoxButtons.YesNo);
        
        if (result == DialogResult.Yes)
        {
            // Running explorer.exe with /select opens the containing folder with the file
            // highlighted, ready to drag into the mail.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select, \"{filePath}\"") { UseShellExecute = true });
            System.Windows.Forms.MessageBox.Show("Please atttach the following file to the mail");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(finalUri) { UseShellExecute = true });
        }
        else if (result == DialogResult.No)
        {
            // Explorer is opened in this path too, and the dialog gives the address and subject to
            // use.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select, \"{filePath}\"") { UseShellExecute = true });
            CustomMessageBox detailsDialog = new CustomMessageBox("Email details", $"Please send an email to {emailAddress} with the subject '{emailSubject}' and atttach the following file to the mail");
            detailsDialog.ShowDialog();
        }

    }

}
