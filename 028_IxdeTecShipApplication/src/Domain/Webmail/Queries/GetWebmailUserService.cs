/*
 * Looks up a webmail user by e-mail address, ignoring case, then adds whether they count as hired
 * on this vessel and their levels for webmail and the two address books. An empty name or no match
 * returns null. Otherwise IsHired and GetPermissions run further queries on the same connection,
 * one after the other.
 */
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Dtos.Webmail;
using Dapper;
using Microsoft.Extensions.Logging;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Webmail.Queries;

public class GetWebmailUserService(DbConnection _dbConnection, ILogger<AutoRegisterService<GetWebmailUserQuery, WebmailUserDto>> _logger) : AutoRegisterService<GetWebmailUserQuery, WebmailUserDto>(_logger)
{
    protected override async Task<WebmailUserDto> InternalHandle(GetWebmailUserQuery request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(request.Username))
        {
            return null;
        }

        // Only rows with USR_ROWSTATUS 0 qualify. Lowering both sides lets "Ann@X" match "ann@x".
        // HtmlMail is set only when USR_MIMEFORMAT is 1, and null or any other value gives 0.
        var user = await _dbConnection.QueryFirstOrDefaultAsync<WebmailUserDto>(@"SELECT usr.USR_USERID Id,
       usr.USR_EMAIL Username,
       usr.USR_NAME DisplayName,
       NVL(usr.USR_VESSELUSER, 0) StationaryUser,
       usr.VES_VESSELID VesselId,
       CASE WHEN usr.USR_MIMEFORMAT = 1 THEN 1 ELSE 0 END HtmlMail
FROM DV_USER usr
WHERE usr.USR_ROWSTATUS = 0
  AND LOWER(usr.USR_EMAIL) = LOWER(:username)",
          new { username = request.Username });

        if (user == null)
        {
            return null;
        }

        // These calls are awaited in turn because both use the one DbConnection.
        user.Hired = await IsHired(user);
        user.Permissions = await GetPermissions(user.Id);

        return user;
    }

    private async Task<bool> IsHired(WebmailUserDto user)
    {
        // Takes the first vessel id, or 0 if DV_VESSEL is empty.
        var vesselId = await _dbConnection.QueryFirstOrDefaultAsync<long>(@"SELECT ves.VES_VESSELID
FROM DV_VESSEL ves");

        // A stationary user assigned to this vessel counts as hired without any hire row.
        if (user.StationaryUser && user.VesselId == vesselId)
        {
            return true;
        }

        // Otherwise a hire must span today's UTC date with both ends inclusive; for example,
        // HIR_FROM on day 1 and HIR_TO on day 5 count on days 1 through 5.
        var hiredCount = await _dbConnection.QueryFirstOrDefaultAsync<int>(@"SELECT COUNT(*)
FROM DV_HIRE hir
WHERE hir.USR_USERID = :userId
  AND hir.VES_VESSELID = :vesselId
  AND hir.HIR_FROM <= TRUNC(GET_UTC_DATE())
  AND hir.HIR_TO >= TRUNC(GET_UTC_DATE())",
            new { userId = user.Id, vesselId });

        return hiredCount > 0;
    }

    private async Task<WebmailPermissionsDto> GetPermissions(long userId)
    {
        // Grants come directly to the user or through any group whose row status is 0 or null. For
        // each function the highest PEF_ALLOWTYPE wins, so a user grant of 1 and a group grant of
        // 2 give 2.
        var grants = (await _dbConnection.QueryAsync<(long FunctionId, int AllowType)>(@"SELECT pef.FUN_FUNCTIONID FunctionId,
       NVL(MAX(pef.PEF_ALLOWTYPE), 0) AllowType
FROM DV_PERMISSIONFUNCTION pef
WHERE pef.FUN_FUNCTIONID IN (:webmail, :companyAddressBook, :shipAddressBook)
  AND (pef.USR_USERID = :userId
       OR pef.USG_USERGROUPID IN (SELECT grm.USG_USERGROUPID
                                  FROM DV_USERGROUPMEMBER grm
                                  INNER JOIN DV_USERGROUP usg
                                          ON grm.USG_USERGROUPID = usg.USG_USERGROUPID
                                  WHERE NVL(usg.USG_ROWSTATUS, 0) = 0
                                    AND grm.USR_USERID = :userId))
GROUP BY pef.FUN_FUNCTIONID",
            new
            {
                userId,
                webmail = (int)Permission.WebMail,
                companyAddressBook = (int)Permission.WebMailCompanyAddressbook,
                shipAddressBook = (int)Permission.WebmailShipAddressbook
            }))
            .ToDictionary(grant => grant.FunctionId, grant => grant.AllowType);

        return new WebmailPermissionsDto
        {
            Webmail = LevelOf(grants, Permission.WebMail),
            CompanyAddressBook = LevelOf(grants, Permission.WebMailCompanyAddressbook),
            ShipAddressBook = LevelOf(grants, Permission.WebmailShipAddressbook)
        };
    }

    /// <summary>
    /// A function with no grant row maps to PermissionLevel.None. Any other value is cast as it
    /// stands, so allow types must match PermissionLevel's numbers.
    /// </summary>
    private static PermissionLevel LevelOf(IDictionary<long, int> grants, Permission permission)
    {
        return grants.TryGetValue((long)permission, out var allowType)
            ? (PermissionLevel)allowType
            : PermissionLevel.None;
    }
}
