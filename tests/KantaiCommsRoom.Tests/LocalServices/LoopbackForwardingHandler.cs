namespace KantaiCommsRoom.Tests.LocalServices;

/// <summary>
/// Sends each request to the same path and query on the stand-in's loopback address, for clients whose
/// server address is fixed in the code and that take a handler for tests.
/// </summary>
internal sealed class LoopbackForwardingHandler(Uri baseAddress) : DelegatingHandler(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false })
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // PathAndQuery starts with "/", so any path on baseAddress is replaced and only its
        // scheme, host and port remain.
        request.RequestUri = new Uri(baseAddress, request.RequestUri!.PathAndQuery);
        return base.SendAsync(request, cancellationToken);
    }
}
