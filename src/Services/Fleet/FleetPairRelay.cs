/*
 * Passes a pair link from a second launch to the already running instance over a per-user named
 * pipe, and shows a confirmation dialog before any pairing happens. ForwardAsync is the client
 * side. StartListening runs a loop that accepts one connection at a time, reads one
 * newline-terminated line and hands it to Offer. Offer and Hold both parse the link and stage it
 * in pending, and ShowPendingAsync consumes pending, checks FleetPairGate and pairs only after the
 * dialog is confirmed. The static listening, pending and showing fields are shared by these paths.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZenbeTro.Dialogs;
using Microsoft.Win32;

namespace ZenbeTro.Services.Fleet {
    /// <summary>
    /// Per-user argument relay that preserves one desktop session. The pipe
    /// ACL, single direction and argument-only message grant no authority; the
    /// same confirmation path still validates the link.
    /// </summary>
    internal static class FleetPairRelay {
        /// <summary>
        /// Appending the current user's SID gives each user a separate pipe name.
        /// </summary>
        private static string PipeName {
            get {
                using var identity = WindowsIdentity.GetCurrent();
                return "Sysanix.Fleet.Pair." + identity.User?.Value; // crash-diagnostics:public-identifier
            }
        }
        private static readonly TimeSpan ForwardTimeout = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan ReadDeadline = TimeSpan.FromSeconds(4);
        /// <summary>
        /// Non-null while the listen loop runs; StartListening and StopListening toggle it.
        /// </summary>
        private static CancellationTokenSource? listening;
        /// <summary>
        /// Latest staged proposal; a newer link replaces one not yet shown.
        /// </summary>
        private static FleetPairProposal? pending;
        /// <summary>
        /// Blocks a second dialog while one is open.
        /// </summary>
        private static bool showing;

        internal static bool IsPairArgument(string? argument)
            => FleetPairLink.IsPairArgument(argument);

        internal static async Task<bool> ForwardAsync(string? argument) {
            // Newline terminates the message, so a link containing one is refused before
            // connecting.
            if (!IsPairArgument(argument) || argument!.Contains('\n')) return false;
            try {
                // One 2-second budget covers connect, write and flush together.
                using var limit = new CancellationTokenSource(ForwardTimeout);
                using var pipe = new NamedPipeClientStream(".", PipeName,
                    PipeDirection.Out, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.ConnectAsync(limit.Token);
                await pipe.WriteAsync(Encoding.UTF8.GetBytes(argument + "\n"), limit.Token);
                await pipe.FlushAsync(limit.Token);  // hand the argument off before process exit
                // True only means the bytes were handed to the pipe; the receiver still parses the
                // link and asks for confirmation.
                return true;
            } catch (Exception ex) when (
                ex is OperationCanceledException or IOException or UnauthorizedAccessException)
            { return false; }   // no owner, full or hostile pipe: start a normal instance
        }

        internal static void StartListening() {
            // Repeated calls keep the existing loop.
            if (listening != null) return;
            listening = new CancellationTokenSource();
            _ = ListenAsync(listening.Token);
        }
        internal static void StopListening() {
            listening?.Cancel(); listening?.Dispose(); listening = null;
        }

        internal static bool Hold(string? argument) {
            // Stages a valid link for a later ShowPendingAsync without showing anything.
            var proposal = FleetPairLink.Parse(argument, FleetEndpoints.Configured);
            if (proposal == null) return false;
            pending = proposal;
            return true;
        }

        private static async Task ListenAsync(CancellationToken cancellation) {
            while (!cancellation.IsCancellationRequested) {
                try {
                    // A single instance, recreated on each iteration, so each connection delivers
                    // at most one line.
                    using var server = new NamedPipeServerStream(PipeName,
                        PipeDirection.In, 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await server.WaitForConnectionAsync(cancellation);
                    var message = await ReadLineAsync(server, cancellation);
                    if (message != null) Offer(message);
                } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
                    break;
                } catch (OperationCanceledException) {
                    // Read deadline; create a replacement server.
                } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                    // Pipe errors pause one second before retrying, so a persistent failure does
                    // not spin.
                    try { await Task.Delay(TimeSpan.FromSeconds(1), cancellation); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }

        private static async Task<string?> ReadLineAsync(Stream stream, CancellationToken cancellation) {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            deadline.CancelAfter(ReadDeadline);
            // One byte past the URL limit: a line that fills the buffer ends with count 2049 and
            // is rejected.
            var bytes = new byte[FleetPairLink.MaxUrlLength + 1];
            var one = new byte[1];
            var count = 0;
            while (count < bytes.Length) {
                // Reads byte by byte so a newline or end of stream ends the message; the whole
                // read shares a 4-second deadline.
                if (await stream.ReadAsync(one, deadline.Token) == 0 || one[0] == '\n') break;
                bytes[count++] = one[0];
            }
            return count is > 0 and <= FleetPairLink.MaxUrlLength
                ? Encoding.UTF8.GetString(bytes, 0, count) : null;
        }

        private static void Offer(string argument) {
            // Parses on the listener thread, so only a valid proposal is posted to the UI
            // dispatcher.
            var proposal = FleetPairLink.Parse(argument, FleetEndpoints.Configured);
            if (proposal == null) return;
            Application.Current?.Dispatcher.InvokeAsync<Task>(async () => {
                pending = proposal;
                await ShowPendingAsync();
            });
        }

        internal static async Task ShowPendingAsync() {
            // Without a loaded main window the proposal stays in pending for a later call.
            if (showing || pending is not { } proposal
                || Application.Current?.MainWindow is not { } owner || !owner.IsLoaded) return;
            // Cleared before the dialog, so the same proposal is shown once.
            pending = null;
            showing = true;
            try {
                var controller = FleetController.Instance;
                // Install-identity gate; a previously connected device also counts.
                var authorized = FleetPairGate.Allows(
                    FleetPairGate.HasMarker(FleetClient.DefaultFolder),
                    VariablesSingleton.Instance.GeneralSettings?.LastConnectedDeviceAddress ?? 0);
                // The dialog receives the gate result; even a confirmed dialog pairs nothing when
                // it is false.
                var confirm = new FleetPairConfirmWindow(proposal, controller.LinkedName, authorized) {
                    Owner = owner.IsVisible ? owner : null
                };
                if (confirm.ShowDialog() != true || !authorized)
                    return;  // staged token never leaves memory; unauthorized token is discarded
                if (!await controller.PairFromLink(proposal))
                    MessageBox.Show("The Fleet pairing was not completed. Your current Fleet link is unchanged.",
                        "Sysanix Fleet", MessageBoxButton.OK, MessageBoxImage.Information);
            } catch (FleetException ex) {
                MessageBox.Show(ex.Message, "Sysanix Fleet", MessageBoxButton.OK, MessageBoxImage.Warning);
            } catch (Exception) {
                MessageBox.Show("The Fleet pairing could not be completed. Check your connection and try again.",
                    "Sysanix Fleet", MessageBoxButton.OK, MessageBoxImage.Warning);
            } finally {
                // Reset in finally so a failure does not block later dialogs.
                showing = false;
            }
        }

        // Only the per-machine endpoint is read (absent unless an admin set it).
        internal static void ApplyMachinePolicy() {
            try {
                using var policy = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Weldelor Electronics\Sysanix\Fleet");
                // A string ApiBase value is passed to TrySetTrustedQa; a missing key or value
                // leaves endpoints unchanged, and access errors are ignored.
                if (policy?.GetValue("ApiBase") is string api) FleetEndpoints.TrySetTrustedQa(api);
            } catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        }
    }
}
