/*
 * Returns the user's hire by calling GetUserHire, inherited from HireHandler. TryCreateHireService
 * treats a null result as no hire and goes on to create one.
 */
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.Application.Dtos.Hire;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Hire.Me.Queries;

public class GetMyHireHandler : HireHandler, IRequestHandler<GetMyHireQuery, HireDto>
{
    public GetMyHireHandler(System.Data.Common.DbConnection dbConnection) : base(dbConnection)
    {}

    public Task<HireDto> Handle(GetMyHireQuery query, CancellationToken cancellationToken)
    {
        return GetUserHire(query.UserId, cancellationToken);
    }
}
