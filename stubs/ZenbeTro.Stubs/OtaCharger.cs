using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenbeTro.Stubs;

/// <summary>
/// Stands in for a Sysanix charger taking a firmware update, as reached through the firmware-update
/// simulator link (Services/Firmware/SimOtaTransport, <c>OTA_SIMULATOR_HOST</c>/<c>OTA_SIMULATOR_PORT</c>):
/// a TCP peer on loopback speaking line-JSON (hello, discover, cccd, write, notify). Running its
/// application image it answers the AT commands SysanixDfuUpdater writes on FFE1 (AT+OADI?,
/// AT+FWVR?, AT+PINC, AT+DFU1); after AT+DFU1 it restarts into its OAD image, takes a new image
/// on FFC1 (identify) and FFC2 (blocks, asked for by index), checks it as OadImage does and
/// restarts into it.
/// </summary>
public sealed class OtaCharger : IDisposable
{
    private const int PageSize = 2048;
    private const int MaxSize = 151_552;

    private static readonly string RxTx = Bt16(0xFFE1);
    private static readonly string OadService = "f000ffc0-0451-4000-b000-000000000000";
    private static readonly string ImgIdentify = "f000ffc1-0451-4000-b000-000000000000";
    private static readonly string ImgBlock = "f000ffc2-0451-4000-b000-000000000000";

    private readonly TcpListener listener;
    private readonly object gate = new();
    private readonly string name;
    private readonly string address;
    private readonly string? pin;
    private byte[] image;
    private bool updateMode;
    private byte[]? incoming;
    private byte[]? incomingHeader;
    private int nextBlock;
    private int blocksTaken;

    /// <param name="image">The application image the charger runs now.</param>
    public OtaCharger(byte[] image, string name = "Sysanix PD", string address = "C0:FF:EE:00:00:01", string? pin = null)
    {
        this.image = (byte[])image.Clone();
        this.name = name;
        this.address = address;
        this.pin = pin;
        listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptLoop);
    }

    public string Host => "127.0.0.1";
    public int Port { get; }

    /// <summary>The application image the charger holds.</summary>
    public byte[] Image { get { lock (gate) return (byte[])image.Clone(); } }

    /// <summary>The version in the held image's header.</summary>
    public int Version { get { lock (gate) return VersionOf(image); } }

    public bool InUpdateMode { get { lock (gate) return updateMode; } }

    /// <summary>Image blocks written to FFC2 so far, over all transfers.</summary>
    public int BlocksTaken { get { lock (gate) return blocksTaken; } }

    private static string Bt16(int u) => $"0000{u:x4}-0000-1000-8000-00805f9b34fb";

    private static int U16(byte[] b, int off) => b[off] | (b[off + 1] << 8);

    private static int VersionOf(byte[] img) => U16(img, 4) >> 1;

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    /// <summary>One connection: hello, then each command line in turn until a restart or the host hangs up.</summary>
    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var cccd = new HashSet<string>();
            var pinAccepted = false;
            try
            {
                string hello;
                lock (gate)
                    hello = Line(new JsonObject
                    {
                        ["ev"] = "hello", ["name"] = name, ["addr"] = address,
                        ["image"] = updateMode ? "oad" : $"{Encoding.ASCII.GetString(image, 8, 4)} v{VersionOf(image)}",
                    });
                await stream.WriteAsync(Encoding.UTF8.GetBytes(hello));
                using var reader = new StreamReader(stream, Encoding.UTF8, false, 65536, leaveOpen: true);
                while (await reader.ReadLineAsync() is { } line)
                {
                    if (JsonNode.Parse(line) is not JsonObject command) continue;
                    var output = new StringBuilder();
                    bool restart;
                    lock (gate) restart = Apply(command, cccd, ref pinAccepted, output);
                    if (output.Length > 0) await stream.WriteAsync(Encoding.UTF8.GetBytes(output.ToString()));
                    // A restart drops the link, as the radio does when the charger reboots.
                    if (restart) return;
                }
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or JsonException)
            {
            }
        }
    }

    private static string Line(JsonObject o) => o.ToJsonString() + "\n";

    private static string Norm(string? uuid)
    {
        var u = (uuid ?? "").Trim().ToLowerInvariant();
        return u.Length switch { 4 => $"0000{u}-0000-1000-8000-00805f9b34fb", 8 => u + "-0000-1000-8000-00805f9b34fb", _ => u };
    }

    private IEnumerable<string> Characteristics() => updateMode ? [ImgIdentify, ImgBlock] : [RxTx];

    /// <summary>Carries out one host command; true when the charger restarts after it.</summary>
    private bool Apply(JsonObject command, HashSet<string> cccd, ref bool pinAccepted, StringBuilder output)
    {
        var uuid = Norm((string?)command["uuid"]);
        var known = Characteristics().Contains(uuid);
        switch ((string?)command["op"])
        {
            case "discover":
                var chars = new JsonArray(Characteristics().Select(c => (JsonNode)new JsonObject { ["uuid"] = c }).ToArray());
                output.Append(Line(new JsonObject
                {
                    ["ev"] = "services",
                    ["services"] = new JsonArray(new JsonObject { ["uuid"] = updateMode ? OadService : Bt16(0xFFE0), ["chars"] = chars }),
                }));
                return false;
            case "cccd":
                if (known && (bool?)command["enable"] == true) cccd.Add(uuid);
                output.Append(Line(new JsonObject { ["ev"] = "cccd_rsp", ["uuid"] = uuid, ["status"] = known ? 0 : 3 }));
                return false;
            case "write":
                var data = Convert.FromHexString((string?)command["data"] ?? "");
                if ((bool?)command["rsp"] == true)
                    output.Append(Line(new JsonObject { ["ev"] = "write_rsp", ["uuid"] = uuid, ["status"] = known ? 0 : 3 }));
                if (!known) return false;
                void Notify(string on, byte[] value)
                {
                    if (cccd.Contains(on))
                        output.Append(Line(new JsonObject { ["ev"] = "notify", ["uuid"] = on, ["data"] = Convert.ToHexString(value).ToLowerInvariant() }));
                }
                if (uuid == RxTx) return At(Encoding.ASCII.GetString(data).TrimEnd('\0'), ref pinAccepted, reply => Notify(RxTx, Encoding.ASCII.GetBytes(reply)));
                if (uuid == ImgIdentify) { Identify(data, Notify); return false; }
                return Block(data, Notify);
            default:
                return false;
        }
    }

    private bool At(string cmd, ref bool pinAccepted, Action<string> reply)
    {
        if (cmd.StartsWith("AT+PINC", StringComparison.Ordinal))
        {
            pinAccepted = pin is null || cmd["AT+PINC".Length..] == pin;
            reply(pinAccepted ? "OK+PINC:1" : "OK+PINC:0");
            return false;
        }
        if (pin is not null && !pinAccepted)
        {
            reply("RR+PINC");
            return false;
        }
        switch (cmd)
        {
            case "AT+OADI?":
                // Enabled, slot B, the header's version word and length, and its user id.
                reply($"1,B,{U16(image, 4):X4},{U16(image, 6):X4},{Encoding.ASCII.GetString(image, 8, 4)}");
                return false;
            case "AT+FWVR?":
                reply($"OK+FWVR:{VersionOf(image)}");
                return false;
            case "AT+DFU1":
                reply("OK+DFU:1");
                updateMode = true;
                return true;
            default:
                reply("ERR");
                return false;
        }
    }

    /// <summary>
    /// The 8-byte identify (version word, length in words, user id): a header the charger can't
    /// take is answered on FFC1 with its own; one it can take opens the transfer at block 0.
    /// </summary>
    private void Identify(byte[] header, Action<string, byte[]> notify)
    {
        incoming = null;
        var size = header.Length == 8 ? U16(header, 2) * 4 : 0;
        var userId = header.Length == 8 ? Encoding.ASCII.GetString(header, 4, 4) : "";
        if (size == 0 || size % PageSize != 0 || size > MaxSize || (U16(header, 0) & 1) != 1
            || userId != Encoding.ASCII.GetString(image, 8, 4))
        {
            notify(ImgIdentify, image[4..12]);
            return;
        }
        incoming = new byte[size];
        incomingHeader = header;
        nextBlock = 0;
        notify(ImgBlock, [0, 0]);
    }

    /// <summary>One 18-byte block write; after the last, the image is checked and the charger restarts into it.</summary>
    private bool Block(byte[] payload, Action<string, byte[]> notify)
    {
        if (incoming is null || payload.Length != 18) return false;
        var index = U16(payload, 0);
        var count = incoming.Length / 16;
        // A block out of turn is dropped; the host hears nothing until it sends the one asked for.
        if (index != nextBlock) return false;
        Array.Copy(payload, 2, incoming, index * 16, 16);
        blocksTaken++;
        nextBlock++;
        if (nextBlock < count)
        {
            notify(ImgBlock, [(byte)(nextBlock & 0xFF), (byte)(nextBlock >> 8)]);
            return false;
        }
        var received = incoming;
        incoming = null;
        if (!Valid(received, incomingHeader!))
        {
            // The CRC verdict goes out on FFC1; the charger stays in its OAD image.
            notify(ImgIdentify, received[4..12]);
            return false;
        }
        image = received;
        updateMode = false;
        return true;
    }

    /// <summary>The checks OadImage.From makes, against the header the identify announced.</summary>
    private static bool Valid(byte[] img, byte[] announced)
    {
        var crc0 = U16(img, 0);
        return img.AsSpan(4, 8).SequenceEqual(announced)
            && Encoding.ASCII.GetString(img, 8, 3) == "CHG"
            && U16(img, 2) == 0xFFFF
            && crc0 is not (0 or 0xFFFF)
            && crc0 == Crc16(img);
    }

    /// <summary>CRC-16, poly 0x8005, init 0, MSB first, over the image from byte 4.</summary>
    private static int Crc16(byte[] data)
    {
        var crc = 0;
        for (var i = 4; i < data.Length; i++)
        {
            crc ^= data[i] << 8;
            for (var j = 0; j < 8; j++)
                crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x8005) & 0xFFFF : (crc << 1) & 0xFFFF;
        }
        return crc;
    }

    public void Dispose() => listener.Stop();
}
