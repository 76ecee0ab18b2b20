/*
 * Records a "Sent email" activity for an authenticated SMTP user by one of two routes.
 * App-password sessions, marked by a nonzero AppPasswordAccountId, are posted as JSON over HTTP
 * with the full user identity. Sessions holding an OAuth2 token go through a gRPC client instead,
 * with the token sent as a Bearer Authorization header. Both routes copy the message's subject and
 * its To, Cc and Bcc lists, using empty strings when the message or a list is null. Failures are
 * logged and returned as false rather than thrown.
 */
using Access.Client.Shared;
using Access.Client.Shared.Dtos;
using static Access.Client.Shared.UserActivity;
using Grpc.Core;
using MimeKit;
using Smtp.Server.Domain;
using System.Net.Http.Json;

namespace Smtp.Server.Services
{
    public class UserActivityService : IUserActivityService
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<UserActivityService> _logger;
        private readonly UserActivityClient _userActivityClient;


        public UserActivityService(HttpClient httpClient, ILogger<UserActivityService> logger, UserActivityClient userActivityClient)
        {
            _userActivityClient = userActivityClient;
            _httpClient = httpClient;
            _logger = logger;
        }

        public async Task<bool> LogUserActivity(AuthenticatedUser authenticatedDomain, MimeMessage? message, CancellationToken cancellationToken)
        {
            // The app-password check runs first, so a user with both an app-password id and a
            // token is logged over HTTP. An id of 0 counts as no id.
            if (authenticatedDomain.AppPasswordAccountId.HasValue && authenticatedDomain.AppPasswordAccountId.Value != 0)
            {
                return await LogUserActivityForAppPassword(authenticatedDomain, message);
            }

            // Only null skips this branch. An empty token still takes the gRPC route.
            if (authenticatedDomain.OAuth2Token != null)
            {
                return await LogUserActivityWithOAuthToken(authenticatedDomain, message, cancellationToken);
            }

            // Reached when neither identity is present, for example AppPasswordAccountId 0 and
            // OAuth2Token null. Nothing is sent.
            _logger.LogWarning("SMTP server is set up to log user activity, but user is not authenticated with app password or OAuth token");
            return false;
        }

        private async Task<bool> LogUserActivityForAppPassword(AuthenticatedUser authenticatedDomain, MimeMessage? message)
        {
            try
            {
                // The relative path resolves against the HttpClient's BaseAddress. The response is
                // not examined, so any reply that does not throw, whatever its status code, yields
                // true. No cancellation token is passed to this call.
                await _httpClient.PostAsJsonAsync("/useractivity/for-app-password", new UserActivityDetailsAndUser
                {
                    User = new UserActivityUserDto
                    {
                        Id = authenticatedDomain.AccountId,
                        Email = authenticatedDomain.Username,
                        OriginId = authenticatedDomain.AppPasswordAccountId,
                        OriginEmail = authenticatedDomain.AppPasswordAccountEmail
                    },
                    Details = new UserActivityDetailsDto
                    {
                        Smtp = new Access.Client.Shared.Dtos.UserActivitySmtpDetails
                        {
                            Status = "Sent email",
                            Subject = message?.Subject ?? string.Empty,
                            To = message?.To?.ToString() ?? string.Empty,
                            Cc = message?.Cc?.ToString() ?? string.Empty,
                            Bcc = message?.Bcc?.ToString() ?? string.Empty
                        }
                    }
                });
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, whether network or serialization, is swallowed here, so the caller
                // only ever sees false.
                _logger.LogError(ex, "An exception occured during logging user activity");
                return false;
            }
        }

        private async Task<bool> LogUserActivityWithOAuthToken(AuthenticatedUser authenticatedDomain, MimeMessage? message, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(authenticatedDomain.OAuth2Token) && authenticatedDomain.AppPasswordAccountId == 0)
            {
                _logger.LogError("OAuth2Token is missing during logging user activity");
                return false;
            }

            // The gRPC request carries no user fields, so the user is identified only by this
            // header. For example, token "abc" becomes "Bearer abc".
            var metadata = new Metadata
            {
                { "Authorization", $"Bearer {authenticatedDomain.OAuth2Token}" }
            };

            try
            {
                // Unlike the HTTP route, this call takes the caller's cancellation token. A
                // cancellation surfaces as an exception, which the catch below turns into false.
                await _userActivityClient.LogUserActivityAsync(
                    new LogUserActivityRequest
                    {
                        Smtp = new Access.Client.Shared.UserActivitySmtpDetails
                        {
                            Status = "Sent email",
                            Subject = message?.Subject ?? string.Empty,
                            To = message?.To?.ToString() ?? string.Empty,
                            Cc = message?.Cc?.ToString() ?? string.Empty,
                            Bcc = message?.Bcc?.ToString() ?? string.Empty
                        }
                    },
                    metadata,
                    cancellationToken: cancellationToken);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An exception occured during logging user activity");
                return false;
            }
        }
    }
}
