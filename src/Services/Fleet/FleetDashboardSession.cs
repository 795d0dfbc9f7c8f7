/*
 * Runs a browser sign-in that comes back through a custom URL scheme and a named pipe.
 * RegisterProtocol points the scheme at the running executable. SignInAsync then creates a random
 * 32-byte secret, listens on a per-user pipe, and opens the account page with the secret in hex as
 * the state. The browser starts a second process with the callback URL, and ForwardCallbackAsync
 * writes that URL, newline-terminated, into the pipe. The listener reads one bounded line per
 * connection and returns the token only when the echoed state matches the secret. The other
 * members build dashboard URLs and check URLs for the dashboard host, sign-in pages and callbacks.
 */
using System;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Diagnostics;

namespace ZenbeTro.Services.Fleet;

internal static class FleetDashboardSession
{
    internal const string AppDashboard = "https://sysanix.org/fleet/?cf_app=1";
    /// <summary>
    /// The query ends with an empty cf_state parameter, so SignInAsync appends the lowercase hex
    /// secret directly to this string.
    /// </summary>
    private const string Account = "https://sysanix.org/my-account/?cf_app=1&cf_return=app&cf_state=";

    /// <summary>
    /// The current user's SID is part of the name, so the listener and the forwarder of one Windows
    /// user meet on the same pipe. If the identity has no user SID, the null concatenates as empty
    /// and the name is just the prefix.
    /// </summary>
    private static string PipeName
    {
        get
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            return "Sysanix.Fleet.SignIn." + identity.User?.Value;
        }
    }

    /// <summary>
    /// A null token gives the plain dashboard URL. Otherwise the escaped token is added with
    /// '&amp;', because the base URL already has a query.
    /// </summary>
    internal static Uri DashboardUrl(string token = null) =>
        new(token is null
            ? AppDashboard
            : $"{AppDashboard}&cf_session={Uri.EscapeDataString(token)}");

    /// <summary>
    /// A null token fails the property pattern. The token must be 32 to 128 characters of ASCII
    /// letters, digits, '-' or '_'. For example, a 31-character token or one containing '+' is
    /// rejected.
    /// </summary>
    internal static bool IsSessionToken(string token) =>
        token is { Length: >= 32 and <= 128 }
        && token.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');

    /// <summary>Only the one public Cloud host family may sign in. Policies and fail-open
    /// navigation cannot turn the dashboard into an authenticated browser for other sites.</summary>
    internal static bool IsFleetWebOrigin(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps
        && uri.IsDefaultPort
        && string.IsNullOrEmpty(uri.UserInfo)
        && (uri.IdnHost.Equals("sysanix.org", StringComparison.OrdinalIgnoreCase)
            || uri.IdnHost.EndsWith(".sysanix.org", StringComparison.OrdinalIgnoreCase));

    /// <summary>Only WordPress's documented sign-in route may be hidden. The Fleet
    /// document and its cf_app handlers stay visible so an expired callback cannot strand
    /// the user on a blank app window.</summary>
    internal static bool IsSignIn(Uri uri) =>
        IsFleetWebOrigin(uri) && (
            uri.AbsolutePath.StartsWith("/my-account", StringComparison.OrdinalIgnoreCase)
            || uri.AbsolutePath.StartsWith("/wp-login.php", StringComparison.OrdinalIgnoreCase)
            || uri.AbsolutePath.StartsWith("/wp-admin", StringComparison.OrdinalIgnoreCase)
            || uri.Query.Contains("cgl_oauth", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The scheme, host, port, path, absence of user info and fragment, and a 2048-character
    /// ceiling must all match exactly before the query is read. Keys are compared ordinally, and a
    /// repeated key such as "t=a&amp;t=b" rejects the whole URL. Other keys are tolerated.
    /// </summary>
    internal static bool TryParseCallback(
        string url, out string token, out string state)
    {
        token = state = null;
        if (url is null || url.Length > 2048
            || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
            || uri.Scheme != "sysanix" || uri.IdnHost != "fleet" || !uri.IsDefaultPort
            || uri.AbsolutePath != "/session" || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0)
        {
            return false;
        }
        var pairs = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string pair in uri.Query.TrimStart('?').Split(
            '&', StringSplitOptions.RemoveEmptyEntries))
        {
            // The split is limited to two parts, so "t=ab=c" yields the value "ab=c". A pair with
            // no '=' fails the whole parse.
            string[] part = pair.Split('=', 2);
            if (part.Length != 2 || !pairs.TryAdd(part[0], Uri.UnescapeDataString(part[1])))
            {
                return false;
            }
        }
        // The state must be exactly 64 lowercase hex characters, which is the 32-byte secret.
        // Uppercase hex is rejected, which matches the lowercasing in SignInAsync.
        return pairs.TryGetValue("t", out token) && IsSessionToken(token)
            && pairs.TryGetValue("state", out state) && state.Length == 64
            && state.All(IsLowerHexDigit);
    }

    /// <summary>
    /// The state decodes without error because TryParseCallback has already enforced 64 hex
    /// characters. FixedTimeEquals makes the comparison time independent of where the bytes differ.
    /// The final assignment only runs after both checks pass, so token stays null on a parse
    /// failure or a state mismatch.
    /// </summary>
    internal static bool TryAcceptCallback(
        string argument, byte[] secret, out string token)
    {
        token = null;
        return TryParseCallback(argument, out string received, out string echoed)
            && CryptographicOperations.FixedTimeEquals(secret, Convert.FromHexString(echoed))
            && (token = received) is not null;
    }

    private static bool IsLowerHexDigit(char c) =>
        c is >= 'a' and <= 'f' or >= '0' and <= '9';

    /// <summary>
    /// This matches the command shape RegisterProtocol writes: a leading quote, any path, then the
    /// expected executable name in quotes followed by the quoted "%1" placeholder.
    /// </summary>
    internal static bool IsSysanixCommand(string command) =>
        command is not null && command.StartsWith('"')
            && command.EndsWith("\\ZenbeTro.exe\" \"%1\"", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is only a case-insensitive prefix test. The full validation happens in
    /// TryParseCallback.
    /// </summary>
    internal static bool IsCallbackArgument(string argument) =>
        argument is not null
        && argument.StartsWith("sysanix://fleet/session", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The argument is parsed before anything is sent, so only well-formed callbacks reach the
    /// listener. The newline ends the frame that SignInAsync reads.
    /// </summary>
    internal static async System.Threading.Tasks.Task ForwardCallbackAsync(string argument)
    {
        if (!TryParseCallback(argument, out _, out _))
        {
            return;
        }
        try
        {
            // A single two-second budget covers both the connect and the write. If nothing is
            // listening, the connect is cancelled and the exception is swallowed.
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            using var pipe = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.Out, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await pipe.ConnectAsync(limit.Token);
            System.Threading.Tasks.ValueTask send = pipe.WriteAsync(
                Encoding.UTF8.GetBytes(argument + '\n'), limit.Token);
            await send;
        }
        catch (Exception error) when (
            error is OperationCanceledException or System.IO.IOException
            or System.UnauthorizedAccessException)
        {
            // No listener or another failure simply means Fleet is not currently signing in.
        }
    }

    /// <summary>
    /// The order of steps matters. The scheme is registered and the pipe starts waiting before the
    /// browser opens, so a fast callback finds a listener. The 15-minute cap is linked to the
    /// caller's token. When it fires, the pending wait or read throws OperationCanceledException,
    /// which escapes to the caller because the catch filter excludes it.
    /// </summary>
    internal static async System.Threading.Tasks.Task<string> SignInAsync(CancellationToken cancellation)
    {
        // A desktop shortcut can rewrite the registration without the installer. Every
        // new sign-in therefore points protocol activation at the canonical app copy.
        RegisterProtocol();
        byte[] secret = RandomNumberGenerator.GetBytes(32);
        // The hex is lowercased because TryParseCallback only accepts lowercase hex digits.
        string echo = Convert.ToHexString(secret).ToLowerInvariant();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        limit.CancelAfter(TimeSpan.FromMinutes(15));
        // One server instance with CurrentUserOnly. The same stream is reused for each connection
        // through Disconnect.
        using var listener = new NamedPipeServerStream(
            PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        System.Threading.Tasks.Task connected = listener.WaitForConnectionAsync(limit.Token);
        OpenBrowser(new Uri(Account + echo));
        while (true)
        {
            await connected;
            // leaveOpen keeps the listener alive when the reader is disposed at the end of each
            // iteration.
            using var reader = new System.IO.StreamReader(
                listener, Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
                bufferSize: -1, leaveOpen: true);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(limit.Token);
            // Each connection gets four seconds to deliver its line, within the overall limit.
            deadline.CancelAfter(TimeSpan.FromSeconds(4));
            try
            {
                // Newline-framed but byte-bounded. Nonmatching local noise is dropped
                // promptly; a legitimate callback cannot outlive its connection or send enough
                // bytes to grow this single connect-time flow. Sysanix's 128-character token
                // plus the preserved packaged scheme fit easily in 2,048 bytes.
                char[] characters = new char[2049];
                int count = 0;
                while (count < characters.Length)
                {
                    // Reading one character at a time stops exactly at the newline. The newline
                    // itself is not counted, so it is left out of the string.
                    int read = await reader.ReadAsync(characters.AsMemory(count, 1), deadline.Token);
                    if (read == 0 || characters[count] is '\n')
                    {
                        break;
                    }
                    count++;
                }
                if (TryAcceptCallback(new string(characters, 0, count), secret, out string token))
                {
                    return token;
                }
            }
            catch (OperationCanceledException) when (!limit.IsCancellationRequested)
            {
                // This peer missed its bounded turn: drop it and wait for a different callback.
            }
            catch (System.IO.IOException)
            {
                // Another process connected and vanished before its callback could be read.
            }
            // This is reached after a rejected line or a caught exception. The listener frees the
            // pipe and waits for the next caller.
            listener.Disconnect();
            connected = listener.WaitForConnectionAsync(limit.Token);
        }
    }

    /// <summary>
    /// Refuses to run unless the process file has the expected name. It reads the merged
    /// ClassesRoot view and refuses if a command of a different shape already owns the scheme.
    /// Otherwise it writes the scheme under the current user's Classes key. The empty "URL
    /// Protocol" value is what marks the key as a URL protocol for the Windows shell.
    /// </summary>
    private static void RegisterProtocol()
    {
        string executable = Environment.ProcessPath;
        // Registration is refused unless the process is named ZenbeTro.exe, which keeps the command
        // in the shape IsSysanixCommand recognises.
        if (string.IsNullOrEmpty(executable)
            || !System.IO.Path.GetFileName(executable)
                .Equals("ZenbeTro.exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new FleetException("Open the installed Sysanix app to sign in with your browser.", false);
        }
        string command = '"' + executable + "\" \"%1\"";
        using (RegistryKey? existing = Registry.ClassesRoot.OpenSubKey(@"sysanix\shell\open\command"))
        {
            // A missing key or a non-string default value lets registration continue. Only a
            // string command of a different shape blocks it.
            if (existing?.GetValue(null) is string owner && !IsSysanixCommand(owner))
            {
                throw new FleetException(
                    "Another application handles Sysanix links. Open the Fleet website to get a pairing code.", false);
            }
        }
        using RegistryKey scheme = Registry.CurrentUser.CreateSubKey(@"Software\Classes\sysanix")!;
        scheme.SetValue(null, "URL:Sysanix Protocol");
        scheme.SetValue("URL Protocol", "");
        using RegistryKey open = scheme.CreateSubKey(@"shell\open\command")!;
        open.SetValue(null, command);
    }

    /// <summary>
    /// Only https, mailto and tel URIs are launched, through the shell's default handler. Any other
    /// scheme is silently ignored.
    /// </summary>
    internal static void OpenBrowser(Uri uri)
    {
        if (uri is { Scheme: "https" or "mailto" or "tel" })
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
