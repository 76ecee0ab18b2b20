/*
 * Describes a host plus named protocols, each with a scheme and an optional port, and builds a
 * base address for a chosen protocol name.
 */
namespace LanvoTec.Client.API.Services;

public class PublicConnectionConfig
{
    public Dictionary<string, Protocol> Protocols { get; set; } = new();

    public PublicConnectionConfig() { }

    /// <summary>
    /// Both "http" and "http2" get the scheme and port of baseUri and its path is dropped. A URI
    /// with no explicit port gets the scheme's default, so https gives 443.
    /// </summary>
    public PublicConnectionConfig(string baseUri)
    {
        var uri = new Uri(baseUri);
        Host = uri.Host;

        Protocols.Add("http",
            new Protocol
            {
                Scheme = uri.Scheme,
                Port = uri.Port
            });

        Protocols.Add("http2",
            new Protocol
            {
                Scheme = uri.Scheme,
                Port = uri.Port
            });
    }

    public string Host { get; set; }

    public Uri GetAddress(string protocolName = "http")
    {
        if (!Protocols.TryGetValue(protocolName, out var protocol))
        {
            throw new ArgumentException("Protocol not found", nameof(protocolName));
        }

        var uri = new UriBuilder(protocol.Scheme, Host);
        if (protocol.Port.HasValue)
        {
            uri.Port = protocol.Port.Value;
        }
        return uri.Uri;
    }

    public class Protocol
    {
        public string Scheme { get; set; }
        public int? Port { get; set; }
    }
}
