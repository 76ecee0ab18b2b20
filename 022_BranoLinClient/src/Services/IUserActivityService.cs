/*
 * Contract for storing activity from either a claims principal (with an optional client id) or a
 * user DTO, flagged by isOAuth; for sending activity; and for deleting historical activity. Each
 * call reports success as a bool.
 */
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Access.Client.Shared.Dtos;

namespace BranoLin.Client.Services;

public interface IUserActivityService
{
    Task<bool> StoreUserActivity(UserActivityDetailsDto details, ClaimsPrincipal user, bool isOAuth, string clientId = null, CancellationToken cancellationToken = default);
    Task<bool> StoreUserActivity(UserActivityDetailsDto details, UserActivityUserDto user, bool isOAuth, CancellationToken cancellationToken = default);

    Task<bool> SendUserActivity(CancellationToken cancellationToken = default);

    Task<bool> DeleteHistoricalUserActivity(CancellationToken cancellationToken = default);
}
