/*
 * Returns the id and description of each cloud proxy server in DV_SHOREPROXY, as
 * CloudProxyServerDto items.
 */
using System.Data.Common;
using IxdeTec.Ship.Application.Dtos.HttpProxy;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.HttpProxy.Queries;

public class GetCloudProxyServersHandler : BaseHandler, IRequestHandler<GetCloudProxyServersQuery, IEnumerable<CloudProxyServerDto>>
{
    public GetCloudProxyServersHandler(DbConnection dbConnection)
        : base(dbConnection)
    { }

    public Task<IEnumerable<CloudProxyServerDto>> Handle(GetCloudProxyServersQuery query, CancellationToken cancellationToken)
    {
        // Row status below 2 keeps statuses 0 and 1; a null status fails the comparison, so those
        // rows are dropped, unlike the NVL checks used on users and groups.
        const string sql = @"SELECT ds.SPX_SHOREPROXYID Id,
                               ds.SPX_DESCRIPTION Name
                        FROM DV_SHOREPROXY ds
                        WHERE ds.SPX_ROWSTATUS < 2";

        return _dbConnection.QueryAsync<CloudProxyServerDto>(sql);
    }
}
