/*
 * Writes the enable flag into the core configuration table as 1 or 0, and reports NotFound when
 * there was no row to update.
 */
using System.Data.Common;
using System.Net;
using Dapper;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.NetworkControl.Commands;

public class EditNetworkControlIsEnabledCommand : IRequest<ErrorResult>
{
    public bool Enable { get; set; }
}

/// <summary>Network Control is enabled by its autostart flag, the one NetworkControlClient reads.</summary>
public class EditNetworkControlIsEnabledHandler(DbConnection dbConnection) : BaseHandler(dbConnection), IRequestHandler<EditNetworkControlIsEnabledCommand, ErrorResult>
{
    public async Task<ErrorResult> Handle(EditNetworkControlIsEnabledCommand command, CancellationToken cancellationToken)
    {
        const string sql = "UPDATE DV_DUACORECONFIG SET DUA_PRAUTOSTART = :Enable";

        // The UPDATE has no WHERE clause, so every configuration row gets the flag; a count of
        // zero means the table is empty.
        return await _dbConnection.ExecuteAsync(sql, new { Enable = command.Enable ? 1 : 0 }) > 0
            ? ErrorResult.Success()
            : ErrorResult.Failure(HttpStatusCode.NotFound, "Network Control is not configured");
    }
}
