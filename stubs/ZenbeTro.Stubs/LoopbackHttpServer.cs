using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace ZenbeTro.Stubs;

/// <summary>
/// The plumbing the HTTP stand-ins share (no outside server of its own): an HttpListener on a
/// free loopback port that reads each request whole, hands it to the stand-in one at a time, and
/// writes back its answer.
/// </summary>
public abstract class LoopbackHttpServer : IDisposable
{
    private readonly HttpListener listener;

    /// <summary>Held while a request is handled; the stand-ins' own readers take it too.</summary>
    protected readonly object Gate = new();

    public int Port { get; }

    /// <summary>http://127.0.0.1:port/</summary>
    public Uri BaseUri { get; }

    protected LoopbackHttpServer()
    {
        for (var attempt = 1; ; attempt++)
        {
            // A port the system just handed out is free unless another process takes it first, so
            // a lost race tries another one.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var candidate = new HttpListener();
            candidate.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                candidate.Start();
                listener = candidate;
                Port = port;
                break;
            }
            catch (HttpListenerException) when (attempt < 5)
            {
                candidate.Close();
            }
        }
        BaseUri = new Uri($"http://127.0.0.1:{Port}/");
        _ = Task.Run(AcceptLoop);
    }

    protected sealed record Request(string Method, string Path, NameValueCollection Query, NameValueCollection Headers, byte[] Body)
    {
        public JsonElement? Json()
        {
            try { return JsonDocument.Parse(Body).RootElement.Clone(); }
            catch (JsonException) { return null; }
        }
    }

    protected sealed record Response(int Status, byte[] Body, string ContentType = "application/json");

    protected static Response JsonAnswer(int status, object body) => new(status, JsonSerializer.SerializeToUtf8Bytes(body));

    protected static Response NotFound() => JsonAnswer(404, new { error = "not_found" });

    /// <summary>Called under <see cref="Gate"/>, one request at a time.</summary>
    protected abstract Response Handle(Request request);

    private async Task AcceptLoop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        try
        {
            using var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            var request = new Request(context.Request.HttpMethod, context.Request.Url!.AbsolutePath,
                context.Request.QueryString, context.Request.Headers, body.ToArray());
            Response response;
            try
            {
                lock (Gate) response = Handle(request);
            }
            catch (Exception e)
            {
                response = JsonAnswer(500, new { error = e.Message });
            }
            context.Response.StatusCode = response.Status;
            context.Response.ContentType = response.ContentType;
            context.Response.ContentLength64 = response.Body.Length;
            context.Response.OutputStream.Write(response.Body);
            context.Response.Close();
        }
        catch (Exception)
        {
            // The client went away; nothing to answer.
        }
    }

    public void Dispose()
    {
        try { listener.Close(); } catch (ObjectDisposedException) { }
    }
}
