namespace ZenbeTro.Tests;

/// <summary>
/// Sends each request to a loopback stand-in while the code under test sees its own https
/// address: the request goes out to http://127.0.0.1:port with the same path and query, and the
/// address is put back before the response is handed up.
/// </summary>
internal sealed class LoopbackRewrite : DelegatingHandler
{
    private readonly int port;

    internal LoopbackRewrite(int port, HttpMessageHandler? inner = null)
        : base(inner ?? new HttpClientHandler())
    {
        this.port = port;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var original = request.RequestUri!;
        request.RequestUri = new UriBuilder(original) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
        try
        {
            return await base.SendAsync(request, cancellationToken);
        }
        finally
        {
            request.RequestUri = original;
        }
    }
}
