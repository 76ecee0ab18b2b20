/*
 * Builds a user's megabyte usage per carrier and per day, from each carrier's quota period start
 * through today. The mediator supplies the available carriers and then each carrier's quota
 * period. The database function IP_USAGE_TOTAL is then queried once for every day of that period.
 * Carriers whose quota lookup fails are logged and left out of the result. The result is returned
 * as a success even when every carrier was skipped.
 */
using IxdeTec.Ship.Application.Domain.Carrier.Queries;
using IxdeTec.Ship.Application.Domain.Internet.Quota.Queries;
using IxdeTec.Ship.Application.Dtos.Internet.Traffic;
using IxdeTec.Ship.Application.Dtos.Internet.Quota;
using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.Application.Dtos.Login;
using Dapper;
using MediatR;
using Microsoft.Extensions.Logging;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Internet.Traffic.Queries;

public class GetDailyUsageQuery : IRequest<(DailyUsageDto, ErrorResult)>
{
    public UserDto User {
        get;
        set;
    }
}

public class GetDailyUsageHandler(
    DbConnection dbConnection,
    IMediator mediator,
    ILogger<GetCurrentCarrierQueryHandler> logger) : BaseHandler(dbConnection), IRequestHandler<GetDailyUsageQuery, (DailyUsageDto, ErrorResult)> {
    private readonly ILogger<GetCurrentCarrierQueryHandler> _logger = logger;
    private readonly IMediator _mediator = mediator;

    public async Task<(DailyUsageDto, ErrorResult)> Handle(GetDailyUsageQuery query, CancellationToken cancellationToken) {
        var test = await _mediator.Send(new GetAvailableCarriersQuery(), cancellationToken);
        var carriers = test.Select(c => c.Id);
        DailyUsageDto TotalUsage = new DailyUsageDto {
            CarrierUsage = []
        };
        // Days and carriers are queried one after another, so the number of database calls equals
        // the sum of the period lengths over all carriers.
        foreach (var carrierId in carriers)
        {
            (QuotaCarrierDto periodInfo, var errorResult) = await _mediator.Send(new GetCarrierQuotaInfoQuery { User = query.User, CarrierId = carrierId }, cancellationToken);
            if (errorResult != null)
            {
                _logger.LogWarning(
                     "[{Class}] User with Id {userId} failed to get quota information for carrier {carrierId}, message: {errorMsg}",
                     nameof(GetDailyUsageHandler),
                     query.User.Id,
                      carrierId,
                      errorResult.Message);
                continue;
            }
            // The count includes both the start day and today, e.g. a period that started three
            // days ago gives 4 entries.
            var numDays = (DateTime.UtcNow.Date - periodInfo.PeriodDetails.PeriodStart.Date).Days + 1;
            // Assigning through the indexer replaces any earlier array stored under the same
            // carrier id.
            TotalUsage.CarrierUsage[carrierId] = new CarrierDailyUsageDto[numDays];
            var daysAgo = 0;
            while (daysAgo < numDays)
            {
                // Index 0 is today and higher indexes go back in time, so the array runs newest
                // first.
                TotalUsage.CarrierUsage[carrierId][daysAgo] = await GetDailyUsage(query.User.Id, carrierId, daysAgo);
                daysAgo++;
            }
        }
        return ErrorResult.Success(TotalUsage);
    }
    private async Task<CarrierDailyUsageDto> GetDailyUsage(long userId, long carrierVesselId,
            int daysAgo)
    {
        // The window for a day ends at midnight after it: daysAgo 0 gives toDate tomorrow 00:00
        // and fromDate today 00:00, and fromDate is reported as the day.
        var toDate = DateTime.UtcNow.AddDays(-daysAgo + 1).Date;
        var fromDate = toDate.AddDays(-1);
        // When the query returns no row, the result is 0.
        var dbMegabytes = await _dbConnection.QueryFirstOrDefaultAsync<int>("SELECT IP_USAGE_TOTAL(:UserId, :carrierVesselId, :fromDate, :toDate ) FROM DUAL", new{userId, carrierVesselId, fromDate, toDate});
        
        return new CarrierDailyUsageDto
        {
            Date = fromDate,
            MegabyteUsage = dbMegabytes
        };
    }
}
