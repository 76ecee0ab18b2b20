/*
 * Handles CreatePreHireCommand by calling the CreatePreHire helper inherited from HireHandler and
 * wrapping the outcome in the (hire, error) tuple that callers unpack.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.Application.Domain.Hire.Crew.Queries;
using IxdeTec.Ship.Application.Dtos.Hire;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Hire.Me.Command;

public class CreatePreHireHandler : HireHandler, IRequestHandler<CreatePreHireCommand, (HireDto? hire, ErrorResult? Error)>
{
    public CreatePreHireHandler(System.Data.Common.DbConnection dbConnection) : base(dbConnection)
    {}

    public async Task<(HireDto? hire, ErrorResult? Error)> Handle(CreatePreHireCommand command, CancellationToken cancellationToken)
    {
        var hire = await CreatePreHire(command.UserId, command.FromDate, command.ToDate, cancellationToken);

        // CreatePreHire signals failure with null. That becomes a BadRequest error with no hire,
        // which TryCreateHireService passes on unchanged.
        if (hire == null)
        {
            return ErrorResult.Failure<HireDto>(HttpStatusCode.BadRequest, "Could not create hire");
        }

        return ErrorResult.Success(hire);
    }
}
