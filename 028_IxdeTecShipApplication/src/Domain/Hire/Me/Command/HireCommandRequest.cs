/*
 * Defines the request to remove a hire by id and its handler. The handler looks the hire up, then
 * compares it with today's UTC date and either deletes it, cuts it short to end today, or refuses.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.Application.Domain.Hire.Crew.Commands;
using IxdeTec.Ship.Application.Dtos.Hire;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Hire.Me.Command;

public class DeleteHireCommand : IRequest<ErrorResult>
{
    public long HireId { get; set; }
}

public class DeleteHireHandler : HireHandler, IRequestHandler<DeleteHireCommand, ErrorResult>
{
    public DeleteHireHandler(System.Data.Common.DbConnection dbConnection) : base(dbConnection)
    {}

    public async Task<ErrorResult> Handle(DeleteHireCommand command, CancellationToken cancellationToken)
    {
        var hire = await GetHireById(command.HireId, cancellationToken);

        if (hire == null)
        {
            return ErrorResult.Failure(HttpStatusCode.NotFound, @"Hire not found");
        }

        // Take today as day 10. A hire from day 12 has not begun and is deleted outright. A hire
        // from day 8 to day 15 is ongoing, so its end becomes day 10. A hire ending on day 10 or
        // earlier is over and returns Forbidden.
        if (hire.FromDate > DateTime.UtcNow.Date)
        {
            await DeleteHire(hire.Id);
        }
        else if (hire.FromDate <= DateTime.UtcNow.Date && hire.ToDate > DateTime.UtcNow.Date)
        {
            await UpdateHire(hire.Id, DateTime.UtcNow.Date, cancellationToken);
        }
        else
        {
            return ErrorResult.Failure(HttpStatusCode.Forbidden, @"Old hire");
        }

        return ErrorResult.Success();
    }

    private async Task DeleteHire(long hireId)
    {
        const string sql = @"DELETE FROM DV_HIRE WHERE hir_hireid = :hireId";

        await _dbConnection.ExecuteAsync(sql, new
        {
            hireId
        });
    }
}
