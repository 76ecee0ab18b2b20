/*
 * Loads the HTTP proxy configuration for reading, as the counterpart of EditHttpProxyCommand. The
 * handler reads the first DV_WEB4SEACONFIG row into an HttpProxyDto, using the same property names
 * the edit command binds. It then attaches the group list that the edit writes back, which holds
 * each group's id, name and cloud proxy server.
 */
using System.Data.Common;
using IxdeTec.Ship.Application.Dtos.HttpProxy;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.HttpProxy.Queries;

public class GetHttpProxyQuery : IRequest<HttpProxyDto>
{ }

public class GetHttpProxyHandler : BaseHandler, IRequestHandler<GetHttpProxyQuery, HttpProxyDto>
{
    public GetHttpProxyHandler(DbConnection dbConnection)
        : base(dbConnection)
    { }

    public async Task<HttpProxyDto> Handle(GetHttpProxyQuery query, CancellationToken cancellationToken)
    {
        const string sql = @"SELECT dws.SPX_SHOREPROXYID CloudProxyServerId,
                               dws.WFP_FILTERPOLICYID ContentFilterId,
                               dws.W4S_FILTERPOLICYENABLED ContentFilterPolicy,
                               dws.W4S_HOSTNAME RedirectIpAddress,
                               dws.W4S_HOSTTCPPORT RedirectPort,
                               dws.W4S_CACHESIZEMB CacheSizeMb,
                               dws.W4S_MINOBJECTSIZE MinObjectSize,
                               dws.W4S_MAXOBJECTSIZE MaxObjectSize,
                               dws.W4S_WEB4SEAENABLED HttpProxyEnabled
                        FROM DV_WEB4SEACONFIG dws";

        // A configuration row is expected: with none, this is null and setting GroupSettings on
        // the next line throws a NullReferenceException.
        var httpProxy = await _dbConnection.QueryFirstOrDefaultAsync<HttpProxyDto>(sql);
        httpProxy.GroupSettings = await GetGroupSettings();
        return httpProxy;
    }

    private Task<IEnumerable<HttpProxyGroupSettingDto>> GetGroupSettings()
    {
        // The inner join lists only groups that have a DV_VESSELUSG row. Groups with row status 2
        // or more are left out, while a null status counts as 0. The results are sorted by group
        // name.
        const string sql = @"SELECT du.USG_USERGROUPID GroupId,
                               du.USG_NAME GroupName,
                               dv.SPX_SHOREPROXYID CloudProxyServerId
                        FROM DV_VESSELUSG dv
                        JOIN DV_USERGROUP du ON dv.USG_USERGROUPID = du.USG_USERGROUPID
                             AND NVL(du.USG_ROWSTATUS, 0) < 2
                        ORDER BY du.USG_NAME ASC";

        return _dbConnection.QueryAsync<HttpProxyGroupSettingDto>(sql);
    }
}
