/*
 * Handles EditHireCommand in one of two ways: it moves the existing hire's end date through
 * UpdateHire, or it files a pre-hire through CreatePreHire. Both helpers are inherited from
 * HireHandler, and either failure is reported as the same BadRequest.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.Application.Domain.Hire.Crew.Commands;
using IxdeTec.Ship.Application.Dtos.Hire;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Hire.Me.Command;

public class EditHireHandler : HireHandler, IRequestHandler<EditHireCommand, ErrorResult> 
{
    public EditHireHandler(System.Data.Common.DbConnection dbConnection) : base(dbConnection)
    {}

    public async Task<ErrorResult> Handle(EditHireCommand command, CancellationToken cancellationToken)
    {
        // DateExtended moves the end date of the existing hire. Any other type leaves the hire as it is
        // and creates a pre-hire awaiting approval.
        if (command.EditType == EditType.DateExtended)
        {
            var result = await UpdateHire(command.HireId, command.ToDate, cancellationToken);

            if (!result)
            {
                return ErrorResult.Failure(HttpStatusCode.BadRequest, @"Edit failed");
            }
        }
        else
        {
            // The pre-hire starts the day after the current hire's start date and ends at the
            // requested date. For example, a hire from day 10 yields a pre-hire from day 11 to
            // command.ToDate. The hire itself is left unchanged.
            var hire = await CreatePreHire(command.User.Id, command.HireInfo.FromDate.AddDays(1), command.ToDate, cancellationToken);

            if (hire == null)
            {
                return ErrorResult.Failure(HttpStatusCode.BadRequest, @"Edit failed");
            }
        }

        return ErrorResult.Success();
    }
}
