/*
 * Opens Internet access for a user at an IP address. The handler first checks accepted terms, then
 * an existing login on the IP, then the data quota when a carrier is given, and finally the daily
 * time quota. It then inserts a logged-on row and asks the network control client to refresh from
 * the database. The row must exist before the refresh, and it is deleted again if the refresh
 * fails. The result is the login id.
 */
using System.Data.Common;
using System.Net;
using Dapper;
using IxdeTec.Ship.Application.Domain.Internet.Traffic.Queries;
using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.Application.Services.NetworkControl;
using IxdeTec.Ship.Application.Services.TermsAndConditions;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Internet.Login.Commands;

/// <summary>Opens Internet access for a crew member's IP address; gives the login id.</summary>
public class InternetLoginCommand : IRequest<(long?, ErrorResult)>
{
    public long UserId { get; set; }
    public string IpAddress { get; set; }
    /// <summary>
    /// Without it the data quota check is skipped and the row's carrier is null.
    /// </summary>
    public long? CarrierVesselId { get; set; }
    /// <summary>
    /// Bits per second. It is stored in bytes by integer division by 8: 1000 gives 125, 1001 also
    /// gives 125, and null stays null.
    /// </summary>
    public long? ThrottleBitsPerSec { get; set; }
}

/// <summary>
/// Writes a logged-on DV_LOGIN row for the IP address and carrier, expiring after the user's
/// timeout, then has Network Control re-read the database so that it opens the address.
/// </summary>
public class InternetLoginHandler(DbConnection dbConnection, IMediator mediator, ITermsAndConditionsService termsAndConditionsService,
    INetworkControlClient networkControlClient) : LoginHandler(dbConnection), IRequestHandler<InternetLoginCommand, (long?, ErrorResult)>
{
    public async Task<(long?, ErrorResult)> Handle(InternetLoginCommand command, CancellationToken cancellationToken)
    {
        if (!await termsAndConditionsService.HasUserAcceptedTermsAndConditions(command.UserId, cancellationToken))
            return ErrorResult.Failure<long?>(HttpStatusCode.Forbidden, "The terms and conditions are not accepted");

        // A login found for the IP is returned unchanged when it belongs to the same user, so a
        // repeated request adds no row.
        var activeLogin = await GetActiveLogin(command.IpAddress);
        if (activeLogin != null)
        {
            if (activeLogin.UserId != command.UserId)
                return ErrorResult.Failure<long?>(HttpStatusCode.Conflict, "Someone else is logged in from this IP address");
            return ErrorResult.Success<long?>(activeLogin.LoginId);
        }

        long? throttleBytesPerSec = null;
        // The data quota applies only with a carrier and when the database function returns 1 for
        // the user.
        if (command.CarrierVesselId.HasValue
            && await _dbConnection.QuerySingleAsync<int>("SELECT IS_MBQUOTA_ENABLEDFORUSER(:userId) FROM DUAL", new { userId = command.UserId }) == 1)
        {
            var (quota, error) = await mediator.Send(new GetTrafficQuotaQuery
            {
                UserId = command.UserId,
                MethodId = command.CarrierVesselId,
            }, cancellationToken);
            if (error != null)
                return ErrorResult.Failure<long?>(error);
            // A balance of zero or below refuses the login.
            if (quota.UserBalance <= 0)
                return ErrorResult.Failure<long?>(HttpStatusCode.Forbidden, "The Internet quota is used up");
            // The bandwidth cap of the price item chosen for this carrier and user. It stays null
            // when no such row exists.
            throttleBytesPerSec = await _dbConnection.QueryFirstOrDefaultAsync<long?>(
                @"SELECT qpi.QPI_MAXBANDWIDTHBYTESPERSEC FROM DV_QUOTAPRICEITEM qpi
                  WHERE qpi.QPI_QUOTAPRICEITEMID = GET_PRICE_ITEM(:carrierId, :userId, GET_UTC_DATE(), 1)",
                new { carrierId = command.CarrierVesselId, userId = command.UserId });
        }

        if (await TimeQuotaEnabled(command.UserId))
        {
            var allowance = await GetTimeAllowance(command.UserId);
            // An allowance of 0 or less means no time limit. Example: with an allowance of 60 and
            // 60 already spent today, the login is refused.
            if (allowance > 0 && await GetTimeSpentToday(command.UserId) >= allowance)
                return ErrorResult.Failure<long?>(HttpStatusCode.Forbidden, "The Internet time for today is used up");
        }

        // Used as minutes by AddMinutes: 30 gives an expiry 30 minutes after the UTC logon time.
        var timeout = await GetTimeout(command.UserId);
        var now = DateTime.UtcNow;
        // Taken from the sequence before the insert, so it can be returned and also used to delete
        // the row if the refresh fails.
        var loginId = await _dbConnection.QuerySingleAsync<long>("SELECT DV_LOGIN_SEQ.NEXTVAL FROM DUAL");
        await _dbConnection.ExecuteAsync(@"INSERT INTO DV_LOGIN (LOG_LOGINID, USR_USERID, CVC_CARRIERVESSELID, LOG_IPADDRESS, LOG_LOGGEDON,
                LOG_LOGONTIME, LOG_LASTHEARDOF, LOG_LOGONEXPIRE, LOG_THROTTLEBYTESPERSEC, LOG_USERTHROTTLEBYTESPERSEC)
            VALUES (:loginId, :userId, :carrierVesselId, :ipAddress, 1, :now, :now, :expire, :throttle, :userThrottle)", new
        {
            loginId,
            userId = command.UserId,
            carrierVesselId = command.CarrierVesselId,
            ipAddress = command.IpAddress,
            now,
            expire = now.AddMinutes(timeout),
            throttle = throttleBytesPerSec,
            userThrottle = command.ThrottleBitsPerSec / 8,
        });

        // Must follow the insert, so that the refresh reads the new row.
        var (_, refreshError) = await networkControlClient.RefreshFromDb(cancellationToken);
        if (refreshError != null)
        {
            // Removes the row so that no logged-on record stays for an address that was never
            // opened.
            await _dbConnection.ExecuteAsync("DELETE FROM DV_LOGIN WHERE LOG_LOGINID = :loginId", new { loginId });
            return ErrorResult.Failure<long?>(refreshError);
        }

        return ErrorResult.Success<long?>(loginId);
    }
}
