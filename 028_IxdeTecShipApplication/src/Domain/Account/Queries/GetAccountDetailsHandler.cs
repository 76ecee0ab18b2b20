/*
 * Finds one active account whose email or alias matches the given name, ignoring case, and builds
 * its details and custom user fields. It then asks the mediator for the account's group ids. The
 * SQL returns one row per user field. Dapper splits each row at UserFieldName into a fresh
 * AccountDetailsDto and a UserFieldEntity, and the lambda copies that field into the row's own
 * dictionary. The per-row DTOs are then merged by account id.
 */
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;
using System.Linq;

namespace IxdeTec.Ship.Application.Domain.Account.Queries
{
    public class GetAccountDetailsHandler : BaseHandler, IRequestHandler<GetAccountDetails, AccountDetailsDto>
    {
        private readonly IMediator _mediator;

        public GetAccountDetailsHandler(DbConnection dbConnection, IMediator mediator) : base(dbConnection)
        {
            this._mediator = mediator;
        }

        public async Task<AccountDetailsDto> Handle(GetAccountDetails request, CancellationToken cancellationToken)
        {
            // HasHire compares only the date part of :UtcNow, inclusively, with hir_from and
            // hir_to. GROUP BY over every selected column removes repeated rows, for example when
            // the email and an alias both match.
            var sql = @"SELECT 
    du.USR_USERID Id,
    du.USR_EMAIL Email,
    du.USR_NAME Name,
    dr.RAN_RANK Rank,
    du.USR_VESSELUSER IsStationary,
    CASE WHEN dh.USR_USERID IS NOT NULL THEN 1 ELSE 0 END AS HasHire,
    du.USR_FORCECHANGEPASSWORD ForceChangePassword,
    du.USR_CANNOTCHANGEPW CannotChangePassword,
    du.USR_PROVISIONINGPASSWORD ProvisioningPassword,
    du3.UFT_NAME UserFieldName,
    du2.USF_FIELDVALUE UserFieldValue
FROM DV_USER du
LEFT JOIN DV_ALIAS ali ON du.USR_USERID = ali.USR_USERID
LEFT JOIN DV_RANK dr ON dr.RAN_RANKID = du.RAN_RANKID
    AND NVL(dr.RAN_ROWSTATUS, 0) = 0
LEFT JOIN DV_HIRE dh ON dh.USR_USERID = du.USR_USERID
    AND to_date(TO_CHAR(:UtcNow, 'DDMMYYYY'), 'DDMMYYYY') >= hir_from
    AND to_date(TO_CHAR(:UtcNow, 'DDMMYYYY'), 'DDMMYYYY') <= hir_to
LEFT JOIN DV_USERFIELD du2 ON du2.USR_USERID = du.USR_USERID
LEFT JOIN DV_USERFIELDTYPE du3 ON du3.UFT_USERFIELDTYPEID = du2.UFT_USERFIELDTYPEID
WHERE (lower(du.USR_EMAIL) = lower(:Username) OR lower(ali.ALS_ALIAS) = lower(:Username)) AND NVL(du.USR_ROWSTATUS, 0) = 0
GROUP BY du.USR_USERID, du.USR_EMAIL, du.USR_NAME, dr.RAN_RANK, du.USR_VESSELUSER, dh.USR_USERID, du.USR_FORCECHANGEPASSWORD, du.USR_CANNOTCHANGEPW, du.USR_PROVISIONINGPASSWORD, du3.UFT_NAME, du2.USF_FIELDVALUE";

            var userDictionary = await _dbConnection.QueryAsync<AccountDetailsDto, UserFieldEntity, AccountDetailsDto>(sql, (x, y) =>
            {
                // Rows with no field, or with a null name or value, add nothing, so the account
                // still comes back with an empty field set.
                if (y?.UserFieldName != null && y?.UserFieldValue != null)
                {
                    x.UserFields.TryAdd(y!.UserFieldName, y!.UserFieldValue);
                }
                return x;
            }, new { Username = request.Username, UtcNow = DateTime.UtcNow }, splitOn: "UserFieldName");

            // Merges the per-row DTOs. For example, fields A=1 and B=2 give two rows and two DTOs,
            // which become one DTO holding {A:1, B:2}. If a name repeats, its first value is kept.
            var groupedQuery = userDictionary
                .GroupBy(x => x.Id, (x) => x)
                .Select(x =>
                {
                    var f = x.First();
                    f.UserFields = x.SelectMany(k => k.UserFields).GroupBy(b => b.Key).ToDictionary(k => k.Key, v => v.First().Value);
                    return f;
                });

            // If several accounts match, only one is returned. There is no ORDER BY, so which one
            // is not fixed.
            var account = groupedQuery.FirstOrDefault();

            // Returns null when no active account matches, and skips the group lookup.
            if (account is null) return account;

            var groupIds = await _mediator.Send(new GetGroupsForAccount(account.Id), cancellationToken);
            account.GroupIds = groupIds;

            return account;
        }
    }
}
