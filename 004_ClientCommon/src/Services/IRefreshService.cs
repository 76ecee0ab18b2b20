/*
 * Supplies a new access token string, which ExpiredAuthTokenHandler sends as the Bearer header
 * when it retries.
 */
namespace Client.Common.Services;

public interface IRefreshService
{
    Task<string> RefreshTokenAsync();
}
