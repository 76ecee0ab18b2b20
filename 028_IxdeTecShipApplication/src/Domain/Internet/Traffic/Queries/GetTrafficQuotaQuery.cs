/*
 * Resolves which carrier to report on and computes the user's free and purchased megabyte use for
 * the current quota period. The carrier is chosen in this order: the explicit MethodId; else the
 * carrier of an active login at IpAddress, but only when that login belongs to the same user; else
 * the current carrier from the mediator. GetQuotaInfo supplies the free quota and period start.
 * Two SQL queries then fetch megabytes used since the period start and the top-up amount bought
 * since then, and the handler splits usage between free and purchased.
 */
using System.Data.Common;
using System.Net;
using Dapper;
using IxdeTec.Ship.Application.Domain.Internet.Login;
using IxdeTec.Ship.Application.Domain.Internet.Quota;
using IxdeTec.Ship.Application.Dtos.Internet.Traffic;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Internet.Traffic.Queries;

public class GetTrafficQuotaQuery : IRequest<(TrafficQuotaDto, ErrorResult)> {

    public long UserId { get; set; }
    
    /// <summary>
    /// When set, this is used directly as the carrier id, and no login or current-carrier lookup is
    /// made.
    /// </summary>
    public long? MethodId { get; set; }
    
    public string IpAddress { get; set; }
}

/// <summary>
/// The user's megabytes on one carrier (MethodId, else the carrier of the user's login from
/// IpAddress, else the carrier that currently serves the Internet) in the current quota period: the free allowance is used first, then the top-ups
/// (transaction types 2 and 3) bought in the period; the balance is what is left of both.
/// </summary>
public class GetTrafficQuotaHandler(DbConnection dbConnection, IMediator mediator) : InternetQuotaHandler(dbConnection), IRequestHandler<GetTrafficQuotaQuery, (TrafficQuotaDto, ErrorResult)> {

    public async Task<(TrafficQuotaDto, ErrorResult)> Handle(GetTrafficQuotaQuery query, CancellationToken cancellationToken) {

        var carrierId = query.MethodId;
        if (carrierId == null && query.IpAddress != null) {
            var login = await new LoginHandler(_dbConnection).GetActiveLogin(query.IpAddress);
            // A login held by a different user at that address is ignored, and the current carrier
            // is used instead.
            if (login?.UserId == query.UserId)
                carrierId = login.CarrierVesselId;
        }
        if (carrierId == null) {
            var (carrier, error) = await mediator.Send(new Domain.Carrier.Queries.GetCurrentCarrierQuery(), cancellationToken);
            // A mediator error is passed through unchanged. A null carrier without an error
            // becomes a 404.
            if (error != null)
                return ErrorResult.Failure<TrafficQuotaDto>(error);
            if (carrier == null)
                return ErrorResult.Failure<TrafficQuotaDto>(HttpStatusCode.NotFound, "No carrier serves the Internet");
            carrierId = carrier.Id;
        }

        // carrierId is non-null here, because every path above either sets it or returns.
        var quota = await GetQuotaInfo(query.UserId, carrierId.Value);
        var periodStart = quota.PeriodDetails.PeriodStart;

        var used = await _dbConnection.QueryFirstOrDefaultAsync<double>(
            "SELECT IP_USAGE_TOTAL(:userId, :carrierId, :periodStart, :now) FROM DUAL",
            new { userId = query.UserId, carrierId, periodStart, now = DateTime.UtcNow });
        var purchased = await _dbConnection.QueryFirstOrDefaultAsync<double>(
            @"SELECT NVL(SUM(dtd.TAD_AMOUNT), 0)
              FROM DV_TRANSACTION dt
              JOIN DV_TRANSACTIONDETAIL dtd ON dtd.TAC_TRANSACTIONID = dt.TAC_TRANSACTIONID
              WHERE dt.USR_USERID = :userId AND dtd.TAT_TRANSACTIONTYPEID IN (2, 3) AND dt.TAC_DATE >= :periodStart",
            new { userId = query.UserId, periodStart });

        // Example: free 500, used 650, purchased 300 gives FreeQuotaUsed 500, PurchasedUsed 150
        // and UserBalance 150. Used 200 gives 200, 0 and 600. UserBalance goes negative once usage
        // exceeds free plus purchased.
        return ErrorResult.Success(new TrafficQuotaDto {
            CarrierId = carrierId.Value,
            FreeQuotaUsed = Math.Min(used, quota.FreeQuota),
            PurchasedUsed = Math.Max(0, used - quota.FreeQuota),
            UserBalance = quota.FreeQuota + purchased - used,
        });
    }
}
