/*
 * Handles a MediatR command that sets the top-up disable date for a set of users with one UPDATE.
 * It reports a bad request when no IDs are given or when no row changes.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.API.Controllers.Internet.Quota.Command;

public class UpdateUserTopUpDisableDate : IRequest<ErrorResult>
{
    public IEnumerable<long> UserIds { get; set; }
    public DateTime? DisableAfterDate { get; set; }
}

public class QuotaTransactionHandler : BaseHandler, IRequestHandler<UpdateUserTopUpDisableDate, ErrorResult>
{
    private readonly IMediator _mediator;

    public QuotaTransactionHandler(DbConnection dbConnection, IMediator mediator) : base(dbConnection)
    {
        _mediator = mediator;
    }

    public async Task<ErrorResult> Handle(UpdateUserTopUpDisableDate request, CancellationToken cancellationToken)
    {
        if (request.UserIds == null || !request.UserIds.Any())
        {
            return ErrorResult.Failure(HttpStatusCode.BadRequest, "No user IDs provided");
        }

        // TRUNC drops the time of day so only the date is stored, and Dapper expands the IN list
        // into one parameter per user ID.
        string sql = "UPDATE DV_USER SET USR_DISABLE_TOP_UP_AFTER = TRUNC(:disableAfterDate) WHERE USR_USERID IN :userIds";

        var result = await _dbConnection.ExecuteAsync(sql, new
        {
            disableAfterDate = request.DisableAfterDate,
            userIds = request.UserIds
        });

        // ExecuteAsync returns the number of changed rows, so the call fails only when no ID
        // matched. With three IDs of which two exist, the result is 2 and the call succeeds.
        if (result == 0)
        {
            return ErrorResult.Failure(HttpStatusCode.BadRequest, "Failed to disable top-up for users");
        }

        return ErrorResult.Success();
    }
}
