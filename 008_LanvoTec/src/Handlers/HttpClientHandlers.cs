using System.Net;

namespace LanvoTec.Handlers;

public static class HttpClientHandlers
{
    /// <summary>
    /// Primary handler that accepts and unpacks gzip, deflate and brotli answers.
    /// </summary>
    public static HttpMessageHandler CompressionHandler()
    {
        return new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All };
    }
}
