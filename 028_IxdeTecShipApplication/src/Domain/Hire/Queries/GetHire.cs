/*
 * Fetches one hire by id by passing the query's HireId and the cancellation token to GetHireById
 * from HireHandler and returning that task unchanged.
 */
using System.Data.Common;
using IxdeTec.Ship.Application.Dtos.Hire;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Hire.Queries;

public class GetHireByIdQuery : IRequest<HireDto>
{
    public long HireId { get; set; }
}

public class GetHireByIdHandler : HireHandler, IRequestHandler<GetHireByIdQuery, HireDto>
{
    public GetHireByIdHandler(DbConnection dbConnection)
        : base(dbConnection)
    { }

    public Task<HireDto> Handle(GetHireByIdQuery query, CancellationToken cancellationToken)
    {
        return GetHireById(query.HireId, cancellationToken);
    }
}
