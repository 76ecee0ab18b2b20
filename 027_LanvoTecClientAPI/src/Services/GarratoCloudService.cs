using LanvoTec.Client.API.Services.Base;

namespace LanvoTec.Client.API.Services;

/// <summary>
/// Every cloud address is derived from the one base address in the setting CloudBaseUrl (the
/// installer's /SERVER); with no setting each address is null.
/// </summary>
public class GarratoCloudService : IGarratoCloudService
{
    private readonly Uri _baseUri;

    public GarratoCloudService(IConfiguration configuration)
    {
        var baseUrl = configuration["CloudBaseUrl"];
        _baseUri = string.IsNullOrWhiteSpace(baseUrl) ? null : new Uri(baseUrl.TrimEnd('/') + "/");
    }

    public Uri GetConnectionInfo(string protocol) => new PublicConnectionConfig(_baseUri.AbsoluteUri).GetAddress(protocol);
    public Uri AuthenticationUrl() => Relative("auth/");
    public Uri LiveLinkUrl() => Relative("api/livelink/");
    public Uri ClientApiUrl() => Relative("api/dp-client-public-api/");
    public Uri UserPublicUrl() => Relative("api/dp-user-public-api/");
    public Uri GetBaseUri() => _baseUri;

    private Uri Relative(string path) => _baseUri == null ? null : new Uri(_baseUri, path);
}
