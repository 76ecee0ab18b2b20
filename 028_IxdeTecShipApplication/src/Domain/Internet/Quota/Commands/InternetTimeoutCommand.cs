/*
 * Lets a user store their own IP timeout through a MediatR command, checking the value and the
 * user's permission before writing it; LoginHandler.GetTimeout reads this stored value when the
 * same permission check returns 1.
 */
using System.Net;
using MediatR;
using Dapper;
using IxdeTec.Ship.Application.Infrastructure;
using Oracle.ManagedDataAccess.Client;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Internet.Quota.Commands
{
    public class InternetTimeoutCommand : IRequest<ErrorResult>
    {
        public long UserId { get; set; }

        public int IpTimeout { get; set; }
    }

    public class InternetTimeoutHandler : BaseHandler, IRequestHandler<InternetTimeoutCommand, ErrorResult>
    {
        private readonly IMediator _mediator;

        public InternetTimeoutHandler(DbConnection dbConnection, IMediator mediator) : base(dbConnection)
        {
            _mediator = mediator;
        }

        public async Task<ErrorResult> Handle(InternetTimeoutCommand command, CancellationToken cancellationToken)
        {
            // Rejected with 400 before any database call, so 0 and negative values never reach the
            // update.
            if (command.IpTimeout < 1)
            {
                return ErrorResult.Failure(HttpStatusCode.BadRequest, "Timeout value can not be less than 1 minute.");
            }

            // Only a result of exactly 1 grants permission; any other value gives 403 and nothing
            // is written.
            int result = await GetUserAllowedToSetTimeout(command.UserId);

            if (result != 1)
            {
                return ErrorResult.Failure(HttpStatusCode.Forbidden, "User is not allowed to set Timeout.");
            }

            // A false return from the update becomes a 500 response.
            if (!await UpdateUserIpTimeoutAsync(command.UserId, command.IpTimeout))
            {
                return ErrorResult.Failure(HttpStatusCode.InternalServerError, "Could not update IP_TIMEOUT value.");
            }

            return ErrorResult.Success();
        }
    }
}
