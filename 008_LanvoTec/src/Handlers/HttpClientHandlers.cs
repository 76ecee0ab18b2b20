using System.Net;

namespace LanvoTec.Handlers;

public static class HttpClientHandlers
{
    /// <summary>
    /// Primary handler that accepts and unpacks gzip, deflate and brotli answers.
    /// </summary>
    public static HttpMessageHandler CompressionHandler()
    {
#if NETFRAMEWORK
        return new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
#else
        return new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All };
#endif
    }
}
