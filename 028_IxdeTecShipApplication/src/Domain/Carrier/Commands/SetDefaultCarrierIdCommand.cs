/*
 * Sets a default carrier id on vessels that have none yet, leaving any default already set as it
 * is.
 */
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Carrier.Commands;

public class SetDefaultCarrierIdCommand : IRequest<ErrorResult>
{
    public long DefaultCarrierId { get; set; }
}

public class SetDefaultCarrierIdHandler : BaseHandler, IRequestHandler<SetDefaultCarrierIdCommand, ErrorResult>
{
    public SetDefaultCarrierIdHandler(DbConnection dbConnection)
        : base(dbConnection)
    {}

    public async Task<ErrorResult> Handle(SetDefaultCarrierIdCommand command, CancellationToken cancellationToken)
    {
        // Changes every vessel row whose default is null. With two vessels, one null and one set
        // to 5, only the first gets the new id.
        var query = @"UPDATE DV_VESSEL ves
                    SET ves.VES_DEFAULTCARRIERVESSELID = :DefaultCarrierId
                    WHERE ves.VES_DEFAULTCARRIERVESSELID IS NULL";

        await _dbConnection.ExecuteAsync(query, new
        {
            DefaultCarrierId = command.DefaultCarrierId
        });

        // Success is returned even when no row was updated, because the affected-row count is
        // ignored.
        return ErrorResult.Success();
    }
}
