/*
 * Lists one user's hires, plus their pre-hires not at approve status 1, in a single Dapper query
 * ordered by newest end date first.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.Application.Dtos.Hire;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Hire.Me.Queries;

public class GetHireListQuery : IRequest<IEnumerable<HireDto>>
{
    public long UserId { get; set; }
}


public class GetHireListHandler : HireHandler, IRequestHandler<GetHireListQuery, IEnumerable<HireDto>>
{
    public GetHireListHandler(System.Data.Common.DbConnection dbConnection) : base(dbConnection)
    {}

    public async Task<IEnumerable<HireDto>> Handle(GetHireListQuery query, CancellationToken cancellationToken)
    {
        var userId = query.UserId;
        // Hires get a fixed Status of 1, while pre-hires carry their own approve status, which the
        // filter keeps from being 1. So a hire row and a pre-hire row never collide under UNION,
        // and Status shows which table an Id came from. ROUND on an Oracle date rounds to the
        // nearest midnight, so a time of noon or later moves to the next day.
        var sql = @"select * from( 
                        select hir.hir_hireid Id,
                        hir.usr_userid UserId,
                        ROUND(hir.hir_from) FromDate, 
                        ROUND(hir.hir_to) ToDate, 
                        1 as Status 
                        FROM dv_hire hir 
                        left join dv_user usr on hir.usr_userid = usr.usr_userid 
                        where  hir.usr_userid = :userId 
                UNION 
                        select phi.phi_prehireid Id,
                        phi.usr_userid UserId,
                        ROUND(phi.phi_from) FromDate, 
                        ROUND(phi.phi_to) ToDate, 
                        phi.phi_approvestatus Status 
                        FROM dv_prehire phi 
                        left join dv_user usr on phi.usr_userid = usr.usr_userid 
                        where phi.usr_userid = :userId and phi.phi_approvestatus != 1
                    ) order by todate desc, fromdate desc";

        return await _dbConnection.QueryAsync<HireDto>(
            sql,
            new
            {
                userId
            });
    }
}
