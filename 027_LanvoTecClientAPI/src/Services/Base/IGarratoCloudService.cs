/*
 * Contract exposing endpoint Uris, including per-protocol connection info and a base Uri.
 */
namespace LanvoTec.Client.API.Services.Base;

public interface IGarratoCloudService
{
    Uri GetConnectionInfo(string protocol);
    Uri AuthenticationUrl();
    Uri LiveLinkUrl();
    Uri ClientApiUrl();
    Uri UserPublicUrl();
    Uri GetBaseUri();
}
