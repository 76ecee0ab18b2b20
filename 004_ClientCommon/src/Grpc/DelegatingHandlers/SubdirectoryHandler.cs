/*
 * Rebuilds each outgoing request URI from the scheme, host and port, then the configured
 * subdirectory, then the original path, before passing the request on.
 */
namespace Client.Common.Grpc.DelegatingHandlers;


/// <summary>
/// Handles subdirectory-based endpoints.
/// </summary>
public class SubdirectoryHandler : DelegatingHandler
{
    private readonly string _subdirectory;

    /// <inheritdoc />
    public SubdirectoryHandler(HttpMessageHandler innerHandler, string subdirectory)
        : base(innerHandler)
    {
        _subdirectory = subdirectory;
    }

    /// <inheritdoc />
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var uri = request.RequestUri;
        var requestUri = $"{uri?.Scheme}://{uri?.Host}:{uri?.Port}";
        requestUri = requestUri + _subdirectory + request.RequestUri?.AbsolutePath;
        request.RequestUri = new Uri(requestUri, UriKind.Absolute);
        return base.SendAsync(request, cancellationToken);
    }
}
