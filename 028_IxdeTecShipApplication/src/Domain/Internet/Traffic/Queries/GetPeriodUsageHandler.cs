/*
 * Sums each carrier's data usage for the requesting user over a date range. Handle gets the
 * available carriers from the mediator and, for each one, sends a quota-info request for that user
 * and carrier. It uses only whether that request failed: a failure logs a warning and leaves the
 * carrier out, while a success adds a GetPeriodUsage row keyed by carrier id. GetPeriodUsage reads
 * the megabyte total from the database function IP_USAGE_TOTAL and returns it with the same date
 * range. Handle always reports success, so carriers that failed are simply absent from
 * CarrierUsage.
 */
using Dapper;
using MediatR;
using Microsoft.Extensions.Logging;
using IxdeTec.Ship.Application.Domain.Carrier.Queries;
using IxdeTec.Ship.Application.Domain.Internet.Quota.Queries;
using IxdeTec.Ship.Application.Infrastructure;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.Application.Dtos.Internet.Traffic;

namespace IxdeTec.Ship.Application.Domain.Internet.Traffic.Queries;

public class GetPeriodUsageHandler(DbConnection dbConnection, IMediator mediator, ILogger<GetCurrentCarrierQueryHandler> logger) : BaseHandler(dbConnection), IRequestHandler<GetPeriodUsageQuery, (PeriodUsageDto, ErrorResult)> {
    
    private readonly ILogger<GetCurrentCarrierQueryHandler> _logger = logger;
    private readonly IMediator _mediator = mediator;

    public async Task<(PeriodUsageDto, ErrorResult)> Handle(GetPeriodUsageQuery query, CancellationToken cancellationToken) {

        // The Select is lazy, so only the ids are kept, and they are enumerated once by the loop
        // below.
        var carrierIds = (await _mediator.Send(new GetAvailableCarriersQuery(), cancellationToken)).Select(c => c.Id);
        
        var totalUsage = new PeriodUsageDto {
            CarrierUsage = [],
            FromDate = query.FromDate,
            ToDate = query.ToDate
        };
        
        foreach (var carrierId in carrierIds) {
            // The quota data is discarded. The call only decides whether this carrier's usage is
            // included.
            var (_, err) = await _mediator.Send(new GetCarrierQuotaInfoQuery {
                User = query.User,
                CarrierId = carrierId,
            }, cancellationToken);

            if (err is not null) {
                _logger.LogWarning("[{Class}] User with Id {userId} failed to get quota information for carrier {carrierId}, message: {errorMsg}", nameof(GetPeriodUsageHandler), query.User.Id, carrierId, err.Message);
            } else {
                // Assigning through the indexer means a repeated carrier id overwrites the earlier
                // entry instead of throwing.
                totalUsage.CarrierUsage[carrierId] = await GetPeriodUsage(query.User.Id, carrierId, query.FromDate, query.ToDate);
            }
        }
        
        return ErrorResult.Success(totalUsage);
    }

    private async Task<CarrierPeriodUsageDto> GetPeriodUsage(long userId, long carrierVesselId, DateTime fromDate, DateTime toDate) {

        const string sql = "SELECT IP_USAGE_TOTAL(:UserId, :carrierVesselId, :fromDate, :toDate) FROM DUAL";
        
        // FROM DUAL yields one row holding the function's result. If no row came back, the int
        // default of 0 would be used.
        var megabytesUsed = await _dbConnection.QueryFirstOrDefaultAsync<int>(sql, new {
            UserId = userId,
            carrierVesselId = carrierVesselId,
            fromDate = fromDate,
            toDate = toDate
        });

        return new CarrierPeriodUsageDto {
            MegabyteUsage = megabytesUsed,
            FromDate = fromDate,
            ToDate = toDate
        };
    }


}
