/*
 * Lists every content filter policy with its name, description and redirect URL, plus its counts
 * of blocked and allowed entries, and flags the company default. The handler first reads the
 * company's filter policy id. It then binds that id into the main query, where DECODE yields 1 for
 * the matching policy and 0 for the rest.
 */
using System.Data.Common;
using IxdeTec.Ship.Application.Dtos.HttpProxy;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.HttpProxy.Queries;

public class GetContentFiltersQuery : IRequest<IEnumerable<ContentFilterDto>>
{ }

public class GetContentFiltersHandler : BaseHandler, IRequestHandler<GetContentFiltersQuery, IEnumerable<ContentFilterDto>>
{
    public GetContentFiltersHandler(DbConnection dbConnection)
        : base(dbConnection)
    { }

    public async Task<IEnumerable<ContentFilterDto>> Handle(GetContentFiltersQuery query, CancellationToken cancellationToken)
    {
        // Each count is a correlated subquery over the policy's entries: WFE_BLOCK 1 is blocked, 0
        // is allowed, and any other value is counted in neither.
        const string sql = @"SELECT WFP_FILTERPOLICYID Id,
                               WFP_NAME Name,
                               WFP_DESC Description,
                               WFP_REDIRECTTO RedirectUrl,
                               DECODE(WFP_FILTERPOLICYID, :companyContentFilterId, 1, 0) IsCompanyDefault,
                               (SELECT COUNT(1) FROM DV_W4SFILTERPOLICYENTRY dpe WHERE dpe.WFP_FILTERPOLICYID = dp.WFP_FILTERPOLICYID AND dpe.WFE_BLOCK = 1) Blocked,
                               (SELECT COUNT(1) FROM DV_W4SFILTERPOLICYENTRY dpe WHERE dpe.WFP_FILTERPOLICYID = dp.WFP_FILTERPOLICYID AND dpe.WFE_BLOCK = 0) Allowed
                        FROM DV_W4SFILTERPOLICY dp";

        return await _dbConnection.QueryAsync<ContentFilterDto>(sql, new { companyContentFilterId = await GetCompanyContentFilterId() });
    }

    /// <summary>
    /// Reads DV_COMPANY with no filter or ORDER BY, so with several rows which one is used is not
    /// fixed; with no row it returns null.
    /// </summary>
    private Task<long?> GetCompanyContentFilterId()
    {
        const string sql = @"SELECT WFP_FILTERPOLICYID FROM DV_COMPANY";
        return _dbConnection.QueryFirstOrDefaultAsync<long?>(sql);
    }
}
