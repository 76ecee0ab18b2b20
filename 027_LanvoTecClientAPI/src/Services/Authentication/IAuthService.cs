/*
 * Contract returning a ClientToken, either normally or through a forced refresh.
 */
using LanvoTec.Client.API.Infrastructure.Entities;

namespace LanvoTec.Client.API.Services.Authentication;

public interface IAuthService
{
    Task<ClientToken> GetClientToken();
    Task<ClientToken> ForceRefreshClientToken();
}
