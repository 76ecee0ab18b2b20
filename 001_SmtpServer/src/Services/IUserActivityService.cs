/*
 * Contract for recording a user's activity for a message that may be null, returning success as a
 * bool.
 */
using MimeKit;
using Smtp.Server.Domain;

namespace Smtp.Server.Services
{
    public interface IUserActivityService
    {
        Task<bool> LogUserActivity(AuthenticatedUser authenticatedDomain, MimeMessage? message, CancellationToken cancellationToken);
    }
}
