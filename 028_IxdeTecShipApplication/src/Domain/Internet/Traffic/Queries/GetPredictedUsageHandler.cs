/*
 * Predicts when the logged-in user's quota runs out by extrapolating the average data rate since
 * logon. Handle finds the login for the request's IP, then gets usage from logon time to now
 * through GetPeriodUsageQuery and sums it across carriers. CalculateUsageRates turns that sum into
 * per-minute, per-hour and per-day rates. GetQuotaRemaining combines quota info with traffic quota
 * data to give the free and total megabytes left. Dividing each remainder by the per-minute rate
 * gives the minutes until it is empty. Each step can stop the request with its own HTTP status and
 * message.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.Application.Domain.Internet.Login.Queries;
using IxdeTec.Ship.Application.Domain.Internet.Quota.Queries;
using IxdeTec.Ship.Application.Dtos.Internet.Traffic;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Application.Domain.Internet.Traffic.Queries;

public class GetPredictedUsageQuery : IRequest<(PredictedUsageDto, ErrorResult)> {

    public Dtos.Login.UserDto User { get; set; }
    public string IpAddress { get; set; }
}


public class GetPredictedUsageHandler : BaseHandler, IRequestHandler<GetPredictedUsageQuery, (PredictedUsageDto, ErrorResult)> {

    private readonly ILogger<GetPredictedUsageHandler> _logger;
    private readonly IMediator _mediator;
    
    private const int MINUTES_PER_HOUR = 60;
    private const int HOURS_PER_DAY = 24;
    /// <summary>
    /// Usage at or below this many megabytes is too small to extrapolate from.
    /// </summary>
    private const double MINIMUM_USAGE_THRESHOLD = 0.01;
    
    public GetPredictedUsageHandler(DbConnection dbConnection, IMediator mediator, ILogger<GetPredictedUsageHandler> logger) : base(dbConnection) {
        _mediator = mediator;
        _logger = logger;
    }
        
    public async Task<(PredictedUsageDto, ErrorResult)> Handle(GetPredictedUsageQuery query, CancellationToken cancellationToken) {
        
        // A single UTC "now" is used as the end of the usage window, as the rate baseline and as
        // the start of both estimates, so they stay consistent.
        var now = DateTime.UtcNow;
        
        // Get the time that the user logged on
        var isSomeoneLoggedInQuery = new IsSomeoneLoggedInQuery {
            IpAddress = query.IpAddress,
        };
        var someoneLoggedIn = await _mediator.Send(isSomeoneLoggedInQuery, cancellationToken);
        if (someoneLoggedIn is null) {
            return ErrorResult.Failure<PredictedUsageDto>(HttpStatusCode.BadRequest, "User is not logged in to internet.");
        }
        
        var logonTime = someoneLoggedIn.LoginInfo.LogonTime;
        var timeDelta = now - logonTime;
        var timeDeltaMinutes = timeDelta.TotalMinutes;
        
        // Get the amount of data the user has used since logon
        var periodUsageQuery = new GetPeriodUsageQuery {
            User = query.User,
            FromDate = logonTime,
            ToDate = now,
        };
        var (periodUsage, usageErr) = await _mediator.Send(periodUsageQuery, cancellationToken);
        if (usageErr is not null) {
            return ErrorResult.Failure<PredictedUsageDto>(HttpStatusCode.InternalServerError, "Could retrieve period usage data.");
        }

        // A null period result or null carrier map counts as 0, and the threshold check below then
        // rejects it. The sum is an int, so passing the 0.01 threshold requires at least 1 MB.
        var totalMegabyteUsage = periodUsage?.CarrierUsage?.Values.Sum(x => x.MegabyteUsage) ?? 0;
            
        // Together with the time check below, this guarantees the per-minute rate is positive, so
        // the divisions that give the empty times are finite.
        if (totalMegabyteUsage <= MINIMUM_USAGE_THRESHOLD) {
            return ErrorResult.Failure<PredictedUsageDto>(HttpStatusCode.UnprocessableEntity, $"Unable to calculate usage prediction. Total usage: {totalMegabyteUsage}MB ");
        }
            
        // Zero or negative time arises when the logon time is not earlier than now.
        if (timeDeltaMinutes <= 0) {
            return ErrorResult.Failure<PredictedUsageDto>(HttpStatusCode.UnprocessableEntity, $" Time duration is invalid. Time since logon: {timeDeltaMinutes:F1} minutes");
        }
            
        var rates = CalculateUsageRates(totalMegabyteUsage, timeDeltaMinutes);
        
        // The string error from GetQuotaRemaining becomes the failure message returned to the
        // caller.
        var (quotaRemaining, error) = await GetQuotaRemaining(query, cancellationToken);
        if (error != null) {
            return ErrorResult.Failure<PredictedUsageDto>(HttpStatusCode.InternalServerError, error);
        }
        
        // Example: 300 MB over 150 minutes gives 2 MB/min. With 100 MB of free quota left,
        // EstimatedEmptyTimeOfFreeQuota is 50 minutes from now. A negative remainder gives a time
        // in the past. The int cast truncates the free quota, so 12.7 becomes 12.
        var result = new PredictedUsageDto {
            UsageRatePerMinute = rates.PerMinute,
            UsageRatePerHour = rates.PerHour,
            UsageRatePerDay = rates.PerDay,
            FreeQuotaRemaining = (int)quotaRemaining.FreeQuotaRemaining,
            EstimatedEmptyTime = now.AddMinutes(quotaRemaining.TotalQuotaRemaining / rates.PerMinute),
            EstimatedEmptyTimeOfFreeQuota = now.AddMinutes(quotaRemaining.FreeQuotaRemaining / rates.PerMinute),
        };
        
        return ErrorResult.Success(result);
    }
    
    /// <summary>
    /// Free remaining is the free quota minus the free quota used. Total remaining adds userBalance
    /// times topUpPrice, but only when top-up is allowed. Example: free 500 with 200 used gives 300
    /// free. A balance of 10 at price 20 then makes the total 500.
    /// </summary>
    private async Task<(QuotaRemainingDto, string)> GetQuotaRemaining(GetPredictedUsageQuery query, CancellationToken cancellationToken) {
        double totalQuotaRemaining = 0;
        
        var quotaInfoQuery = new GetCarrierQuotaInfoQuery {
            User = query.User
        };
        
        var (quotaInfo, quotaErr) = await _mediator.Send(quotaInfoQuery, cancellationToken);
        if (quotaErr is not null) {
            return (null, "Could not retrieve quota information");
        }
        
        var freeQuota = quotaInfo!.FreeQuota;
        var topUpPrice = quotaInfo!.TopUpPrice;
        var topUpAllowed = quotaInfo!.TopUpAllowed;
        
        var trafficQuotaQuery = new GetTrafficQuotaQuery {
            UserId = query.User.Id
        };
        
        var (trafficQuota, quotaUsageErr) = await _mediator.Send(trafficQuotaQuery, cancellationToken);
        if (quotaUsageErr is not null) {
            return (null, "Could not retrieve used quota information.");
        }
        
        var freeQuotaUsed = trafficQuota!.FreeQuotaUsed;
        var userBalance = trafficQuota!.UserBalance;
        
        totalQuotaRemaining += freeQuota - freeQuotaUsed;
        
        // This is captured before any top-up is added, so the free part stays separate from the
        // total.
        var freeQuotaRemaining = totalQuotaRemaining;
        
        if (topUpAllowed) {
            totalQuotaRemaining += userBalance * topUpPrice;
        }

        var result = new QuotaRemainingDto {
            TotalQuotaRemaining = totalQuotaRemaining,
            FreeQuotaRemaining = freeQuotaRemaining
        };
        
        return (result, null);
    }
    
    /// <summary>
    /// Example: 300 MB over 150 minutes gives 2 per minute, 120 per hour and 2880 per day.
    /// </summary>
    private static UsageRates CalculateUsageRates(int totalMegabyteUsage, double minutesSinceLogon) {
        // A non-positive duration returns default rates instead of dividing by zero. Handle
        // rejects that case before calling, so its divisions always see a real rate.
        if (minutesSinceLogon <= 0) return new UsageRates();
        
        var mbPerMinute = totalMegabyteUsage / minutesSinceLogon;
        
        return new UsageRates {
            PerMinute = mbPerMinute,
            PerHour = mbPerMinute * MINUTES_PER_HOUR,
            PerDay = mbPerMinute * MINUTES_PER_HOUR * HOURS_PER_DAY
        };
    }
}
