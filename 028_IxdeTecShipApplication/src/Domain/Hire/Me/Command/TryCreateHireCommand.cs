/*
 * Returns the user's existing hire, or, when there is none, creates one from today's UTC date to
 * the requested date. Everything goes through MediatR in order: a sign-in approval lookup, then a
 * hire lookup, then either CreatePreHireCommand or CreateHireCommand. An error from either create
 * command is passed back unchanged as a failed result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.Application.Domain.Hire.Crew.Commands;
using IxdeTec.Ship.Application.Domain.Hire.Queries;
using IxdeTec.Ship.Application.Dtos.Hire;
using IxdeTec.Ship.Application.Dtos.Hire.Crew;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Application.Domain.Hire.Me.Command;

public record TryCreateHireCommand(long UserId, DateTime ToDate);

public class TryCreateHireService: AutoRegisterService<TryCreateHireCommand, (HireDto Hire, ErrorResult? Error)>
{
    private readonly IMediator _mediator;

    public TryCreateHireService(IMediator _mediator,
        ILogger<AutoRegisterService<TryCreateHireCommand, (HireDto Hire, ErrorResult? Error)>> _logger) : base(_logger)
    {
        this._mediator = _mediator;
    }

    protected override async Task<(HireDto Hire, ErrorResult? Error)> InternalHandle(TryCreateHireCommand request, CancellationToken cancellationToken)
    {
        // The approval value is fetched before the hire lookup, so it is queried even when an
        // existing hire ends up being returned.
        var hasPermission = await _mediator.Send(new GetUserSigninApprovalQuery
        {
            UserId = request.UserId
        }, cancellationToken);

        var hire = await _mediator.Send(new Queries.GetMyHireQuery
        {
            UserId = request.UserId
        }, cancellationToken);

        if (hire != null)
        {
            return ErrorResult.Success(hire);
        }
        else
        {
            var fromDate = DateTime.UtcNow.Date;
            
            // A value of 1 routes to a pre-hire instead of a hire. Any other value, including the
            // 0 returned for a user in no group, creates the hire directly.
            if (hasPermission == 1)
            {
                var (preHire, error) = await _mediator.Send(new CreatePreHireCommand
                {
                    UserId = request.UserId,
                    FromDate = fromDate,
                    ToDate = request.ToDate
                }, cancellationToken);

                if (error != null)
                {
                    return ErrorResult.Failure<HireDto>(error);
                }

                hire = preHire;
            }
            else
            {
                var (hire2, error) = await _mediator.Send(new CreateHireCommand
                {
                    Id = request.UserId,
                    FromDate = fromDate,
                    ToDate = request.ToDate
                }, cancellationToken);

                if (error != null)
                {
                    return ErrorResult.Failure<HireDto>(error);
                }

                hire = hire2;
            }

            return ErrorResult.Success(hire);
        }
    }
}
