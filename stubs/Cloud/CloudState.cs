// Stand-in for the cloud platform: the small state the stand-in answers from (installations,
// activation codes, issued tokens, per-service config, and a log of every request it was sent).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Cloud;

public class CloudInstallation
{
    public string Identity { get; set; }
    public string Password { get; set; }
    public string Name { get; set; }
    public Guid InstallationId { get; set; } = Guid.NewGuid();
    public bool Active { get; set; } = true;
    /// <summary>Carrier detection configurations keyed by their own id.</summary>
    public ConcurrentDictionary<Guid, JsonNode> Carriers { get; } = new();
    /// <summary>Service version orders waiting to be handed out by POST v1/serviceVersionOrder.</summary>
    public ConcurrentQueue<JsonNode> Orders { get; } = new();
}

public record ReceivedRequest(string Method, string Path, string Identity, string Body, DateTimeOffset At);

public class CloudState
{
    public ConcurrentDictionary<string, CloudInstallation> Installations { get; } = new();
    /// <summary>Activation code to the installation name it activates.</summary>
    public ConcurrentDictionary<string, string> ActivationCodes { get; } = new();
    /// <summary>Issued access token to installation identity.</summary>
    public ConcurrentDictionary<string, string> Tokens { get; } = new();
    public ConcurrentDictionary<string, string> Configs { get; } = new();
    public ConcurrentQueue<ReceivedRequest> Requests { get; } = new();
    public int LiveLinkConnections;

    /// <summary>The installation identity behind a bearer token, or null when the token is unknown.</summary>
    public string IdentityOf(HttpRequest request)
    {
        string auth = request.Headers.Authorization;
        var token = auth?.StartsWith("Bearer ") == true ? auth["Bearer ".Length..] : (string)request.Query["access_token"];
        return token != null && Tokens.TryGetValue(token, out var identity)
               && Installations.TryGetValue(identity, out var installation) && installation.Active
            ? identity
            : null;
    }
}
