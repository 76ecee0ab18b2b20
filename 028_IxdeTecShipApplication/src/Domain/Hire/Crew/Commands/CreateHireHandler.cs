/*
 * Creates a hire for a crew member after three checks that run in order inside one transaction.
 * First, the user must exist and must not be stationary. Second, the day-truncated dates must
 * start no earlier than today in UTC and must not end before they start. Third, no conflicting
 * hire may already exist. UserIsStationary, GetConflictingHire and CreateHire come from the
 * HireHandler base, and the commit happens only after CreateHire returns a result.
 */
using Dapper;
using IxdeTec.Ship.Application.Dtos.Hire;
using IxdeTec.Ship.Application.Dtos.Hire.Crew;
using IxdeTec.Ship.Application.Infrastructure;
using System.Data.Common;
using MediatR;

#pragma warning disable CS8305

namespace IxdeTec.Ship.Application.Domain.Hire.Crew.Commands;

public class CreateHireCommand : CreateHireDto, IRequest<(HireDto?, ErrorResult)>
{
}

public class CreateHireHandler : HireHandler, IRequestHandler<CreateHireCommand, (HireDto?, ErrorResult)>
{
    public CreateHireHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public async Task<(HireDto?, ErrorResult)> Handle(CreateHireCommand command, CancellationToken cancellationToken)
    {
        await using var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

        // The result has three values: null means no such user (NotFound), true blocks the hire
        // (BadRequest), and false lets it continue.
        var isStationary = await UserIsStationary(command.Id);

        if (isStationary == null)
        {
            return ErrorResult.Failure<HireDto>(System.Net.HttpStatusCode.NotFound, "User not found");;
        }

        if (isStationary == true)
        {
            return ErrorResult.Failure<HireDto>(System.Net.HttpStatusCode.BadRequest, "User is stationary");
        }

        // The time of day is dropped so the checks compare whole days. A from date equal to the to
        // date passes as a one-day hire, while a from date of yesterday fails.
        var fromDate = new DateTime(command.FromDate.Year, command.FromDate.Month, command.FromDate.Day);
        var toDate = new DateTime(command.ToDate.Year, command.ToDate.Month, command.ToDate.Day);

        var currentDate = DateTime.UtcNow;
        var today = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day);
        if (fromDate < today || toDate < fromDate)
        {
            return ErrorResult.Failure<HireDto>(System.Net.HttpStatusCode.BadRequest, "Invalid dates");
        }
        
        var existing = await GetConflictingHire(command.Id, fromDate, toDate);

        if (existing != null)
        {
            // Any status other than Active is reported as pending.
            var status = (existing.Status == HireStatus.Active )? "active" : "pending";
            return ErrorResult.Failure<HireDto>(System.Net.HttpStatusCode.Conflict, $"A conflicting {status} hire (ID: {existing.Id}) already exists for the period {existing.FromDate:yyyy-MM-dd} to {existing.ToDate:yyyy-MM-dd}");
        }

        var result = await CreateHire(command.Id, fromDate, toDate);
        if (result == null)
        {
            return ErrorResult.Failure<HireDto>(System.Net.HttpStatusCode.BadRequest, "Could not create hire");
        }
        await transaction.CommitAsync(cancellationToken);

        return ErrorResult.Success(result);
    }
}
