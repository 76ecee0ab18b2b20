/*
 * Reads active internet login sessions from DV_LOGIN, where LOG_LOGGEDON = 1 marks a session as
 * active, and works out a user's IP timeout. Dapper maps each aliased column onto a property of
 * ActiveLogin or InternetLoginDto, and throttles stored as bytes per second are multiplied by 8 so
 * callers get bits per second. The IP-address lookups share one private query, the list and
 * single-login queries build the same projection joined to DV_USER, and GetTimeout prefers a
 * per-user value over a fallback across the user's groups.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Dapper;
using IxdeTec.Ship.Application.Dtos.Internet.Login;
using IxdeTec.Ship.Application.Infrastructure;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Application.Domain.Internet.Login
{
    public class LoginHandler : BaseHandler
    {
        public LoginHandler(DbConnection dbConnection, ILogger<LoginHandler> logger) : base(dbConnection)
        {
        }

        public LoginHandler(DbConnection dbConnection) : base(dbConnection)
        {
        }

        /// <summary>
        /// Serves both public overloads: the userId filter is appended only when a value is given,
        /// so without it the first logged-on row for the address is returned, and
        /// QueryFirstOrDefaultAsync yields null when no row matches.
        /// </summary>
        private Task<ActiveLogin> _GetActiveLogin(string ipAddress, long? userId = default)
        {
            string sqlString = @"SELECT dl.LOG_LOGINID LoginId,
                               dl.USR_USERID UserId,
                               dl.CVC_CARRIERVESSELID CarrierVesselId,
                               dl.LOG_THROTTLEBYTESPERSEC * 8 ThrottleBitsPerSec,
                               dl.LOG_USERTHROTTLEBYTESPERSEC * 8 UserThrottleBitsPerSec
                        FROM DV_LOGIN dl
                        WHERE dl.LOG_LOGGEDON = 1
                              AND dl.LOG_IPADDRESS = :ipAddress";
            if (userId != null)
                sqlString += " AND dl.USR_USERID = :userId";
            var activeLogin = _dbConnection.QueryFirstOrDefaultAsync<ActiveLogin>(sqlString, new { ipAddress, userId });
            return activeLogin;
        }

        public async Task<long?> GetActiveLogin(string ipAddress, long userId)
        {
            var activeLogin = await _GetActiveLogin(ipAddress, userId);
            return activeLogin?.LoginId;
        }

        public Task<ActiveLogin> GetActiveLogin(string ipAddress)
        {
            return _GetActiveLogin(ipAddress);
        }

        /// <summary>
        /// With a null userId every active login is listed, and the inner join leaves out logins
        /// whose user has no DV_USER row. RemainingTimeSec turns the Oracle date difference,
        /// counted in days, into seconds: 0.25 days left gives 0.25 * 86400 = 21600. Status is
        /// always 0.
        /// </summary>
        public Task<IEnumerable<InternetLoginDto>> GetActiveLogins(long? userId = default)
        {
            string sqlString = @"SELECT dl.LOG_LOGINID Id,
    dl.USR_USERID UserId,
    du.USR_EMAIL UserEmail,
    dl.LOG_IPADDRESS IpAddress,
    dl.LOG_LOGONTIME LogonTime,
    dl.LOG_LOGOUTTIME LogOutTime,
    dl.CVC_CARRIERVESSELID CarrierVesselId,
    dl.LOG_THROTTLEBYTESPERSEC * 8 ThrottleBitsPerSec,
    dl.LOG_USERTHROTTLEBYTESPERSEC * 8 UserThrottleBitsPerSec,
    ROUND((dl.LOG_LOGONEXPIRE - get_utc_date())*86400) RemainingTimeSec,
    0 Status
FROM DV_LOGIN dl
INNER JOIN DV_USER du ON du.USR_USERID = dl.USR_USERID
WHERE dl.LOG_LOGGEDON = 1";
            if (userId != null)
                sqlString += " AND dl.USR_USERID = :userId";
            var query = _dbConnection.QueryAsync<InternetLoginDto>(sqlString, new { userId });

            return query;
        }

        /// <summary>
        /// The newest login matching the condition, in the shape GetActiveLogins gives; null when none.
        /// </summary>
        protected Task<InternetLoginDto> GetLogin(string condition, object param)
        {
            // The condition goes after WHERE exactly as given, so it must use the dl and du
            // aliases and its bind names must match properties of param.
            string sqlString = @"SELECT dl.LOG_LOGINID Id,
    dl.USR_USERID UserId,
    du.USR_EMAIL UserEmail,
    dl.LOG_IPADDRESS IpAddress,
    dl.LOG_LOGONTIME LogonTime,
    dl.LOG_LOGOUTTIME LogOutTime,
    dl.CVC_CARRIERVESSELID CarrierVesselId,
    dl.LOG_THROTTLEBYTESPERSEC * 8 ThrottleBitsPerSec,
    dl.LOG_USERTHROTTLEBYTESPERSEC * 8 UserThrottleBitsPerSec,
    ROUND((dl.LOG_LOGONEXPIRE - get_utc_date())*86400) RemainingTimeSec,
    0 Status
FROM DV_LOGIN dl
INNER JOIN DV_USER du ON du.USR_USERID = dl.USR_USERID
WHERE " + condition + @"
ORDER BY dl.LOG_LOGONTIME DESC";
            return _dbConnection.QueryFirstOrDefaultAsync<InternetLoginDto>(sqlString, param);
        }

        /// <summary>
        /// Returns the users timeout value.
        /// </summary>
        public async Task<int> GetTimeout(long userId)
        {
            // The user's own USR_IPTIMEOUT is used only when this check returns 1 and the column
            // is not null; otherwise the group fallback below decides.
            int result = await GetUserAllowedToSetTimeout(userId);

            if (result == 1)
            {
                string sqlString = @"SELECT USR_IPTIMEOUT FROM DV_USER du WHERE du.USR_USERID = :userId";

                var ipTimeout = await _dbConnection.QueryFirstOrDefaultAsync<int?>(sqlString, new { userId });

                if (ipTimeout != null)
                {
                    return (int)ipTimeout;
                }
            }

            // Each group's USG_IPTIMEOUT counts as 60 when null or 0, and the largest wins; with
            // no group rows MAX gives null and NVL returns 60. Example: groups with 0 and 30 give
            // 60 and 30, so 60.
            string sqlString2 = @"SELECT NVL(MAX(DECODE(NVL(dug.USG_IPTIMEOUT, 0), 0, 60, dug.USG_IPTIMEOUT)), 60)
                        FROM DV_USER du
                        INNER JOIN DV_USERGROUPMEMBER dum ON dum.USR_USERID = du.USR_USERID
                        INNER JOIN DV_USERGROUP dug ON dug.USG_USERGROUPID = dum.USG_USERGROUPID
                        WHERE du.USR_USERID = :userId";

            var ipTimeout2 = await _dbConnection.QueryFirstOrDefaultAsync<int>(sqlString2, new { userId });

            return ipTimeout2;
        }
    }

    public class ActiveLogin
    {
        public long LoginId { get; set; }
        public long UserId { get; set; }
        public long? CarrierVesselId { get; set; }
        public long? ThrottleBitsPerSec { get; set; }
        public long? UserThrottleBitsPerSec { get; set; }
    }
}
