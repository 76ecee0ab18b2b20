/*
 * Saves the HTTP proxy settings and each user group's cloud proxy server inside one transaction.
 * The handler first updates the DV_WEB4SEACONFIG table and then updates DV_VESSELUSG once per
 * group setting. It commits only when both steps report the expected number of changed rows. If
 * either check fails, it returns a BadRequest ErrorResult and the transaction is disposed without
 * a commit.
 */
using System.Data;
using System.Data.Common;
using System.Net;
using IxdeTec.Ship.Application.Dtos.HttpProxy;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.HttpProxy.Commands;

public class EditHttpProxyCommand : IRequest<ErrorResult>
{
    public HttpProxyDto HttpProxy { get; set; }
}

public class EditHttpProxyHandler : BaseHandler, IRequestHandler<EditHttpProxyCommand, ErrorResult>
{
    public EditHttpProxyHandler(DbConnection dbConnection)
        : base(dbConnection)
    { }

    public async Task<ErrorResult> Handle(EditHttpProxyCommand command, CancellationToken cancellationToken)
    {
        // await using disposes the transaction on every return path, including both early failure
        // returns.
        await using var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);

        if (!await EditHttpProxy(command.HttpProxy))
        {
            return ErrorResult.Failure(HttpStatusCode.BadRequest, "Could not edit http proxy setting");
        }

        if (!await EditGroupSettings(command.HttpProxy.GroupSettings))
        {
            return ErrorResult.Failure(HttpStatusCode.BadRequest, "Could not edit http proxy group setting");
        }

        await transaction.CommitAsync(cancellationToken);
        return ErrorResult.Success();
    }

    private async Task<bool> EditHttpProxy(HttpProxyDto httpProxy)
    {
        // The UPDATE has no WHERE clause, so it changes every row of the table; success needs
        // exactly one changed row, so an empty table or one with several rows fails.
        const string sql = @"UPDATE DV_WEB4SEACONFIG
                        SET SPX_SHOREPROXYID = :CloudProxyServerId,
                            WFP_FILTERPOLICYID = :ContentFilterId,
                            W4S_FILTERPOLICYENABLED = :ContentFilterPolicy,
                            W4S_HOSTNAME = :RedirectIpAddress,
                            W4S_HOSTTCPPORT = :RedirectPort,
                            W4S_CACHESIZEMB = :CacheSizeMb,
                            W4S_MINOBJECTSIZE = :MinObjectSize,
                            W4S_MAXOBJECTSIZE = :MaxObjectSize,
                            W4S_WEB4SEAENABLED = :HttpProxyEnabled";

        // DynamicParameters built from the DTO supplies each named parameter from its matching
        // property; HttpProxyEnabled is then added again as an Int32 so the nullable bool is
        // stored as a number.
        var parameters = new DynamicParameters(httpProxy);
        parameters.Add("HttpProxyEnabled", NullableBoolToInt(httpProxy.HttpProxyEnabled), DbType.Int32);

        return await _dbConnection.ExecuteAsync(sql, parameters) == 1;
    }

    private async Task<bool> EditGroupSettings(IEnumerable<HttpProxyGroupSettingDto> settings)
    {
        const string sql = @"UPDATE DV_VESSELUSG
                        SET SPX_SHOREPROXYID = :CloudProxyServerId
                        WHERE USG_USERGROUPID = :GroupId";

        // Dapper runs the UPDATE once per setting and sums the affected rows, so three settings
        // must change three rows and an unknown GroupId fails the edit; an empty sequence gives 0
        // == 0 and passes.
        return await _dbConnection.ExecuteAsync(sql, settings) == settings.Count();
    }
}
