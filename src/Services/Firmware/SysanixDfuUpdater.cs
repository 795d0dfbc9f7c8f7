namespace ZenbeTro.Services.Firmware;

using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZenbeTro.Engines;

/// <summary>
/// Drives one firmware update from a connection address to a restarted device.
/// </summary>
public sealed partial class SysanixDfuUpdater
{
    private readonly IOtaTransport transport;
    private readonly Timing timing;
    private readonly Action<string> log;

    /// <summary>
    /// When the current connection was opened.
    /// </summary>
    /// <remarks>
    /// Starts at construction so the initial wait is not skipped.
    /// </remarks>
    private DateTime connectedAt = DateTime.UtcNow;

    public SysanixDfuUpdater(IOtaTransport transport, Timing? timing = null, Action<string>? log = null)
    {
        this.transport = transport;
        this.timing = timing ?? new Timing();
        this.log = log ?? (_ => { });
    }

    /// <summary>
    /// What the device is running, without changing anything.
    /// </summary>
    public async Task<DeviceState> InspectAsync(ulong address, string? pin, CancellationToken ct)
    {
        var link = await this.ConnectWithRetryAsync(address, ct);
        try
        {
            // In update mode RX/TX is gone, so StartAtAsync would throw; the state is reported
            // from the services alone.
            if (IsUpdateMode(link))
            {
                // No RX/TX left, so there is nothing to read and nothing will reply to AT.
                return new DeviceState(InUpdateMode: true, Info: null, Name: link.Name);
            }

            await this.StartAtAsync(link, pin, ct);
            var reply = await this.AtAsync(link, "AT+OADI?", ct);
            return new DeviceState(InUpdateMode: false, Info: OadInfo.Parse(reply), Name: link.Name);
        }
        finally
        {
            link.Dispose();
        }
    }

    public async Task<Result> UpdateAsync(
        ulong address,
        OadImage image,
        string? pin,
        Action<Progress>? onProgress,
        CancellationToken ct)
    {
        onProgress ??= _ => { };
        onProgress(new Progress(Stage.Connecting));

        var link = await this.ConnectWithRetryAsync(address, ct);
        // Reset here as well as in ReconnectAsync so a device already in update mode still gets
        // the full settle time before the identify.
        this.connectedAt = DateTime.UtcNow;

        try
        {
            if (!IsUpdateMode(link))
            {
                onProgress(new Progress(Stage.Checking));
                await this.StartAtAsync(link, pin, ct);

                var oadi = OadInfo.Parse(await this.AtAsync(link, "AT+OADI?", ct));
                log($"device firmware: {oadi}");

                if (!oadi.SupportsDfu)
                {
                    throw new OadException(
                        OadErrorKind.UpdateModeNotSupported,
                        $"AT+OADI? = {oadi} (no OTA layout)");
                }

                if (oadi.Product != image.Product)
                {
                    throw new OadException(
                        OadErrorKind.WrongProduct,
                        $"image is for product {image.Product}, device is {oadi.Product?.ToString() ?? "?"}");
                }

                // A build that does not know AT+DFU1 would not start the transfer, and carrying
                // on would only time out.
                var firmware = FirmwareCommandSupport.ParseVersion(await this.ReadFirmwareVersionAsync(link, ct));
                if (!FirmwareCommandSupport.IsSupported("AT+DFU1", firmware))
                {
                    throw new OadException(
                        OadErrorKind.UpdateModeNotSupported,
                        "AT+DFU1 needs firmware 13 or newer (device reports "
                        + (firmware?.ToString() ?? "no version") + ")");
                }

                onProgress(new Progress(Stage.EnteringUpdateMode));

                var reply = await this.AtAsync(link, "AT+DFU1", ct);
                if (reply.StartsWith("RR+PINC", StringComparison.Ordinal))
                {
                    throw new OadException(OadErrorKind.PinRequired, "device asked for its PIN");
                }

                if (reply != "OK+DFU:1")
                {
                    throw new OadException(OadErrorKind.UpdateModeNotSupported, $"AT+DFU1 = {reply}");
                }

                // The device restarts after the reply. Windows is slow to notice the disconnect,
                // so this waits up to Restart rather than the short reply window.
                await link.AwaitDisconnectAsync(this.timing.Restart, ct);
                link.Dispose();

                // AT+DFU1 set the restart flag, so the device comes back in update mode.
                link = await this.ReconnectAsync(address, wantUpdateMode: true, ct);
            }
            else
            {
                log("device already in update mode");
            }

            // Counts from 1 and goes into every Progress and into Result, so callers see how many
            // tries the transfer took.
            var attempt = 1;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    await this.TransferAsync(link, image, attempt, onProgress, ct);
                    break;
                }
                catch (OadException ex) when (
                    ex.Kind == OadErrorKind.Disconnected || ex.Kind == OadErrorKind.Timeout)
                {
                    // Only link loss and stalls are retried; a refused identify, a CRC failure or
                    // a protocol error is thrown at once, since a retry would fail the same way.
                    if (attempt >= this.timing.TransferAttempts)
                    {
                        throw;
                    }

                    var what = ex.Kind == OadErrorKind.Disconnected ? "link lost during transfer" : "transfer stalled";
                    log($"{what} (attempt {attempt}): {ex.Message}");
                    attempt++;
                    link.Dispose();
                    // A retry needs a fresh connection in update mode and restarts the transfer
                    // from the identify, not from the last block.
                    link = await this.ReconnectAsync(address, wantUpdateMode: true, ct);
                }
            }

            onProgress(new Progress(Stage.Restarting, image.BlockCount, image.BlockCount, attempt));
            link.Dispose();

            // The device restarts into the application image after the last block.
            link = await this.ReconnectAsync(address, wantUpdateMode: false, ct);

            onProgress(new Progress(Stage.Verifying, image.BlockCount, image.BlockCount, attempt));
            await this.StartAtAsync(link, pin, ct);
            var after = OadInfo.Parse(await this.AtAsync(link, "AT+OADI?", ct));
            log($"after update: {after}");

            // Both the version and the user id must match; a device reporting the same version
            // with another id still fails verification.
            if (after.Version != image.Version || after.UserId != image.UserId)
            {
                throw new OadException(
                    OadErrorKind.VerifyFailed,
                    $"device reports {after}, expected v{image.Version} {image.UserId}");
            }

            onProgress(new Progress(Stage.Done, image.BlockCount, image.BlockCount, attempt));
            return new Result(after.Version, image.Product, attempt);
        }
        finally
        {
            link.Dispose();
        }
    }

    private async Task TransferAsync(
        IOtaConnection link, OadImage image, int attempt, Action<Progress> onProgress, CancellationToken ct)
    {
        var blockCount = image.BlockCount;
        onProgress(new Progress(Stage.Transferring, 0, blockCount, attempt));

        // Asked before the blocks flow, since each block needs its own request and reply and a
        // slow interval sets the pace of the whole image.
        link.RequestFastConnection();

        // ImgIdentify must be watched too: the device answers a bad identify there and never
        // sends a block request, so waiting on blocks alone would hang for the whole timeout.
        await link.EnableNotificationsAsync(OadUuids.ImgIdentify, this.timing.Reply, ct);
        await link.EnableNotificationsAsync(OadUuids.ImgBlock, this.timing.Reply, ct);

        // A fresh connection is given time to settle before the first write. A connection that
        // has been open long enough waits for nothing.
        var settle = this.timing.Settle - (DateTime.UtcNow - this.connectedAt);
        if (settle > TimeSpan.Zero)
        {
            log($"waiting {settle.TotalSeconds:F1} s for the connection to settle before writing");
            await Task.Delay(settle, ct);
        }

        await link.WriteAsync(
            OadUuids.ImgIdentify, image.IdentifyPayload(), withResponse: true, this.timing.Reply, ct);

        var lastReported = -1;
        var retries = 0;

        // The next block the device will ask for.
        var expected = 0;

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            OtaNotification notification = default;
            var quiet = false;
            try
            {
                // Once the last block is written the device stops asking and restarts, so the wait
                // stretches to the restart window instead of the per-block one.
                notification = await link.NextNotificationAsync(
                    expected >= blockCount ? this.timing.Restart : this.timing.Block,
                    ct);
            }
            catch (OadException ex) when (ex.Kind == OadErrorKind.Disconnected)
            {
                // After the final block a dropped link is the expected restart, not a failure;
                // before it, the error goes to the outer loop, which may retry.
                if (expected >= blockCount)
                {
                    // Some stacks report the final disconnect as an error.
                    break;
                }

                throw;
            }
            catch (OadException ex) when (ex.Kind == OadErrorKind.Timeout)
            {
                quiet = true;
            }

            if (quiet)
            {
                // Silence after the last block is fine only if the link then drops; a device that
                // stays connected never took the restart.
                if (expected >= blockCount)
                {
                    if (await link.AwaitDisconnectAsync(this.timing.Restart, ct))
                    {
                        return;
                    }

                    throw OadException.Timeout("device did not restart after the last block");
                }

                retries++;
                // Three quiet windows in a row end the transfer; any block request resets the
                // count, so only a stall without progress counts.
                if (retries > 3)
                {
                    throw OadException.Timeout($"no block request after block {expected - 1}");
                }

                // The last block's write went unanswered, so it may never have been taken.
                if (expected > 0)
                {
                    await link.WriteAsync(
                        OadUuids.ImgBlock, image.BlockPayload(expected - 1), false, this.timing.Reply, ct);
                }

                continue;
            }

            if (notification.Characteristic == OadUuids.ImgIdentify)
            {
                // A notification on identify before any block means the header was refused; after
                // blocks have flowed it is the device's final CRC verdict.
                if (expected == 0)
                {
                    throw new OadException(OadErrorKind.Rejected, "identify refused, device header " + OtaHex.ToHex(notification.Value));
                }

                throw new OadException(OadErrorKind.VerifyFailed, $"device CRC check failed after {expected} blocks");
            }

            if (notification.Characteristic == OadUuids.ImgBlock)
            {
                if (notification.Value.Length < 2)
                {
                    throw new OadException(OadErrorKind.Protocol, "short block request");
                }

                // The device sends the block number it wants little-endian in the first two bytes;
                // bytes 0x05 0x01 ask for block 261.
                var requested = notification.Value[0] | (notification.Value[1] << 8);
                // A request past the image end would make BlockPayload read beyond it, so it is
                // treated as a protocol error rather than clamped.
                if (requested >= blockCount)
                {
                    throw new OadException(
                        OadErrorKind.Protocol,
                        $"device asked for block {requested} of {blockCount}");
                }

                retries = 0;
                await link.WriteAsync(OadUuids.ImgBlock, image.BlockPayload(requested), false, this.timing.Reply, ct);

                // Requests may repeat or go back, so the next expected block follows the device's
                // request, not a running count.
                expected = requested + 1;

                // Progress is raised only when the whole percentage changes, so a large image
                // sends about a hundred updates instead of one per block.
                var percent = requested * 100 / blockCount;
                if (percent != lastReported)
                {
                    lastReported = percent;
                    onProgress(new Progress(Stage.Transferring, expected, blockCount, attempt));
                }
            }
        }
    }

    /// <summary>
    /// True once the device is in its update image: it exposes the OAD service but not the
    /// RX/TX characteristic.
    /// </summary>
    private static bool IsUpdateMode(IOtaConnection c) =>
        c.HasService(OadUuids.OadService) && !c.HasCharacteristic(OadUuids.RxTx);

    /// <summary>
    /// Reconnects after a restart until the device comes back the way it was asked, or the
    /// restart window passes.
    /// </summary>
    private async Task<IOtaConnection> ReconnectAsync(ulong address, bool wantUpdateMode, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + this.timing.Restart;
        Exception? last = null;

        // The deadline is fixed once, so pauses and slow connects all count against one restart
        // window.
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            await Task.Delay(this.timing.ReconnectPause, ct);

            IOtaConnection connection;
            try
            {
                connection = await this.transport.ConnectAsync(address, this.timing.Connect, ct);
                this.connectedAt = DateTime.UtcNow;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's cancellation stops the loop; a connect timeout or other error
                // just tries again until the deadline.
                throw;
            }
            catch (Exception ex)
            {
                last = ex;
                continue;
            }

            // A connection in the wrong image is closed; when update mode was asked for, the loop
            // goes on in case the restart is not done yet.
            if (IsUpdateMode(connection) == wantUpdateMode)
            {
                return connection;
            }

            log("reconnected, but device is " + (IsUpdateMode(connection) ? "in update mode" : "running the app"));
            connection.Dispose();

            // Still in the update image when the app was expected: the new firmware did not
            // take, and waiting longer will not change that.
            if (!wantUpdateMode)
            {
                throw new OadException(OadErrorKind.VerifyFailed, "device restarted into update mode, not the new firmware");
            }
        }

        // The last connect error, if any, is kept in the timeout message as its likely cause.
        var suffix = last != null ? ": " + last.Message : "";
        throw OadException.Timeout("device did not come back " + (wantUpdateMode ? "in update mode" : "with the app") + suffix);
    }

    private async Task StartAtAsync(IOtaConnection c, string? pin, CancellationToken ct)
    {
        if (!c.HasCharacteristic(OadUuids.RxTx))
        {
            throw new OadException(OadErrorKind.Protocol, "no Sysanix RX/TX characteristic");
        }

        await c.EnableNotificationsAsync(OadUuids.RxTx, this.timing.Reply, ct);

        // With no PIN the device is left unlocked as it is; a wrong PIN fails here before any
        // other command runs.
        if (!string.IsNullOrEmpty(pin))
        {
            var reply = await this.AtAsync(c, "AT+PINC" + pin, ct);
            if (reply != "OK+PINC:1")
            {
                throw new OadException(OadErrorKind.PinRequired, "AT+PINC -> " + reply);
            }
        }
    }

    /// <summary>
    /// The firmware build, or <c>null</c> when the device does not answer the version command.
    /// </summary>
    private async Task<string?> ReadFirmwareVersionAsync(IOtaConnection c, CancellationToken ct)
    {
        try
        {
            return await this.AtAsync(c, "AT+FWVR?", ct);
        }
        catch (OadException ex) when (ex.Kind == OadErrorKind.Timeout)
        {
            log("no firmware version reply: " + ex.Message);
            return null;
        }
    }

    private async Task<string> AtAsync(IOtaConnection c, string cmd, CancellationToken ct)
    {
        // Commands are padded with zeros to 20 bytes, and anything longer is cut at 20, so a long
        // PIN is sent cut short.
        var buffer = new byte[20];
        var bytes = Encoding.ASCII.GetBytes(cmd);
        Array.Copy(bytes, buffer, Math.Min(20, bytes.Length));

        await c.WriteAsync(OadUuids.RxTx, buffer, true, this.timing.Reply, ct);

        var deadline = DateTime.UtcNow + this.timing.Reply;
        // For "AT+OADI?" the name is "OADI" and the expected reply starts with "OK+OAD".
        var name = new string(cmd.Skip(3).Take(4).ToArray());
        var prefix = "OK+" + new string(name.Take(3).ToArray());

        // The PIN is never written to the log or to an error message.
        var shown = name == "PINC" ? "AT+PINC" : cmd;

        // Keep listening past anything that is not our reply.
        while (true)
        {
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                throw OadException.Timeout("no reply to " + shown);
            }

            var n = await c.NextNotificationAsync(remaining, ct);
            if (n.Characteristic != OadUuids.RxTx)
            {
                continue;
            }

            var reply = OadInfo.Clean(Encoding.UTF8.GetString(n.Value));
            // A PIN prompt is returned to every command so the caller can report it rather than
            // time out.
            if (reply.StartsWith(prefix, StringComparison.Ordinal)
                || reply.StartsWith("RR+PINC", StringComparison.Ordinal)
                || (name == "OADI" && OadInfo.IsReply(reply)))
            {
                return reply;
            }

            log("ignored while waiting for " + shown + ": " + reply);
        }
    }

    public readonly record struct Progress(Stage Stage, int Block = 0, int BlockCount = 0, int Attempt = 1)
    {
        /// <summary>
        /// Zero blocks gives 0 rather than dividing by zero.
        /// </summary>
        public double Fraction => this.BlockCount == 0 ? 0 : (double)this.Block / this.BlockCount;
    }

    /// <summary>
    /// How long each phase waits.
    /// </summary>
    public sealed class Timing
    {
        public TimeSpan Connect = TimeSpan.FromSeconds(15);
        public TimeSpan Reply = TimeSpan.FromSeconds(5);
        public TimeSpan Block = TimeSpan.FromSeconds(5);

        /// <summary>
        /// How long to wait for a device that is rebooting into the other image.
        /// </summary>
        public TimeSpan Restart = TimeSpan.FromSeconds(25);

        /// <summary>
        /// Pause between connection attempts.
        /// </summary>
        public TimeSpan ReconnectPause = TimeSpan.FromMilliseconds(700);

        /// <summary>
        /// How many times the transfer is tried. A transfer that drops the link is restarted
        /// from the identify.
        /// </summary>
        public int TransferAttempts = 3;

        /// <summary>
        /// How long a fresh connection is given before the transfer writes.
        /// </summary>
        public TimeSpan Settle = TimeSpan.FromSeconds(8);
    }

    /// <summary>What the device is running, as reported over the air.</summary>
    public sealed record DeviceState(bool InUpdateMode, OadInfo? Info, string Name);

    public sealed record Result(int Version, char Product, int Attempts);

    /// <summary>
    /// Phases in the order the update runs them.
    /// </summary>
    public enum Stage
    {
        Connecting,
        Checking,
        EnteringUpdateMode,
        Transferring,
        Restarting,
        Verifying,
        Done,
    }
}
