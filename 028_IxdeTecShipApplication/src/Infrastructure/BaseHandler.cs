using System.Data.Common;
using Dapper;

namespace IxdeTec.Ship.Application.Infrastructure;

/// <summary>
/// Base of the request handlers: the scoped ship database connection and the lookups several
/// handlers share (the ship's single DV_VESSEL row, users, and the Internet time settings).
/// </summary>
public abstract class BaseHandler
{
    protected readonly DbConnection _dbConnection;

    protected BaseHandler(DbConnection dbConnection)
    {
        _dbConnection = dbConnection;
    }

    protected Task<long> GetVesselId()
    {
        var sql = "SELECT VES_VESSELID FROM DV_VESSEL";
        return _dbConnection.QuerySingleAsync<long>(sql);
    }

    protected Task<long> GetCompanyId()
    {
        var sql = "SELECT COM_COMPANYID FROM DV_VESSEL";
        return _dbConnection.QuerySingleAsync<long>(sql);
    }

    protected Task<(long, string)> GetVessel()
    {
        var sql = "SELECT VES_VESSELID, VES_NAME FROM DV_VESSEL";
        return _dbConnection.QuerySingleAsync<(long, string)>(sql);
    }

    /// <summary>True for a stationary user (USR_VESSELUSER set), false for a crew user, null for an unknown user.</summary>
    protected async Task<bool?> UserIsStationary(long userId)
    {
        var sql = "SELECT NVL(USR_VESSELUSER, 0) FROM DV_USER WHERE USR_USERID = :userId";
        var vesselUser = await _dbConnection.QueryFirstOrDefaultAsync<int?>(sql, new { userId });
        return vesselUser == null ? null : vesselUser != 0;
    }

    protected Task<string> GetUsernameById(long userId)
    {
        var sql = "SELECT USR_NAME FROM DV_USER WHERE USR_USERID = :userId";
        return _dbConnection.QueryFirstOrDefaultAsync<string>(sql, new { userId });
    }

    protected static int? NullableBoolToInt(bool? value)
    {
        return value == null ? null : value.Value ? 1 : 0;
    }

    /// <summary>
    /// 1 when the user may choose the Internet timeout: none of the user's active groups fixes one
    /// (USG_IPTIMEOUT unset or 0); else 0.
    /// </summary>
    protected Task<int> GetUserAllowedToSetTimeout(long userId)
    {
        var sql = @"SELECT CASE WHEN COUNT(*) = 0 THEN 1 ELSE 0 END
                    FROM DV_USERGROUPMEMBER dugm
                    JOIN DV_USERGROUP dug ON dug.USG_USERGROUPID = dugm.USG_USERGROUPID
                    WHERE dugm.USR_USERID = :userId AND NVL(dug.USG_ROWSTATUS, 0) = 0 AND NVL(dug.USG_IPTIMEOUT, 0) > 0";
        return _dbConnection.QuerySingleAsync<int>(sql, new { userId });
    }

    protected async Task<bool> UpdateUserIpTimeoutAsync(long userId, int ipTimeout)
    {
        var sql = "UPDATE DV_USER SET USR_IPTIMEOUT = :ipTimeout WHERE USR_USERID = :userId";
        var rows = await _dbConnection.ExecuteAsync(sql, new { userId, ipTimeout });
        return rows > 0;
    }

    /// <summary>How many devices a user may have logged on to the Internet at once.</summary>
    protected Task<int> GetMaxNumberOfDevices(long userId)
    {
        var sql = @"SELECT NVL(MAX(dug.USG_MAXDEVICES), 1)
                    FROM DV_USERGROUPMEMBER dugm
                    JOIN DV_USERGROUP dug ON dug.USG_USERGROUPID = dugm.USG_USERGROUPID
                    WHERE dugm.USR_USERID = :userId AND NVL(dug.USG_ROWSTATUS, 0) = 0";
        return _dbConnection.QuerySingleAsync<int>(sql, new { userId });
    }

    protected async Task<bool> TimeQuotaEnabled(long userId)
    {
        var sql = "SELECT IS_TIMEQUOTA_ENABLEDFORUSER(:userId) FROM DUAL";
        return await _dbConnection.QuerySingleAsync<int>(sql, new { userId }) == 1;
    }

    /// <summary>Today's free Internet time in minutes on the user's time quota; 0 or less is unlimited.</summary>
    protected Task<int> GetTimeAllowance(long userId)
    {
        var sql = @"SELECT NVL(MAX(GETPERIODALLOWANCE(qpi.QPI_FREEALLOWANCE, qpi.QPE_QUOTAPERIODID)), 0)
                    FROM DV_CARRIERVESSELCONF cvc
                    JOIN DV_QUOTAPRICEITEM qpi
                      ON qpi.QPI_QUOTAPRICEITEMID = GET_PRICE_ITEM(cvc.CVC_CARRIERVESSELID, :userId, GET_UTC_DATE(), 2)
                    WHERE NVL(cvc.CVC_ROWSTATUS, 0) < 2";
        return _dbConnection.QuerySingleAsync<int>(sql, new { userId });
    }

    /// <summary>Minutes the user has been logged on to the Internet today (UTC).</summary>
    protected Task<int> GetTimeSpentToday(long userId)
    {
        var sql = @"SELECT NVL(ROUND(SUM((NVL(dl.LOG_LOGOUTTIME, GET_UTC_DATE())
                                          - GREATEST(dl.LOG_LOGONTIME, TRUNC(GET_UTC_DATE()))) * 24 * 60)), 0)
                    FROM DV_LOGIN dl
                    WHERE dl.USR_USERID = :userId
                      AND NVL(dl.LOG_LOGOUTTIME, GET_UTC_DATE()) >= TRUNC(GET_UTC_DATE())";
        return _dbConnection.QuerySingleAsync<int>(sql, new { userId });
    }
}
