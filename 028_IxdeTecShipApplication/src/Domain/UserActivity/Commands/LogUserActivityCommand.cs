/*
 * Forwards a record of one ship API call (its endpoint, description and arguments) to a gRPC
 * user-activity service. The caller's Authorization header is passed along, and the outcome is
 * reported as a bool instead of an exception.
 */
using Access.Client.Shared;
using IxdeTec.Ship.Application.Infrastructure;
using Grpc.Core;
using MediatR;
using Microsoft.Extensions.Logging;
using System.Data.Common;
using UserActivityClient = Access.Client.Shared.UserActivity.UserActivityClient;

namespace IxdeTec.Ship.Application.Domain.UserActivity.Commands;

public record LogUserActivityCommand(string Endpoint, string Description, string Arguments, string AuthorizationHeader) : IRequest<bool>;

public class LogUserActivityHandler(DbConnection dbConnection, ILogger<LogUserActivityHandler> logger, UserActivityClient userActivityClient) : BaseHandler(dbConnection), IRequestHandler<LogUserActivityCommand, bool>
{
    private readonly ILogger<LogUserActivityHandler> _logger = logger;
    private readonly UserActivityClient _userActivityClient = userActivityClient;
    public async Task<bool> Handle(LogUserActivityCommand command, CancellationToken cancellationToken)
    {
        // A missing header is replaced with an empty string so the metadata entry can still be
        // added.
        var headers = new Metadata
        {
            { "Authorization", command.AuthorizationHeader ?? "" }
        };

        try
        {
            // No deadline is set; only the cancellation token limits the call.
            await _userActivityClient.LogUserActivityAsync(new LogUserActivityRequest
            {
                ShipApi = new UserActivityShipApiDetails
                {
                    Endpoint = command.Endpoint,
                    Description = command.Description,
                    Arguments = command.Arguments,
                }
            }, headers, null, cancellationToken);

            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An exception occurred during logging user activity");

            return false;
        }

    }
}
