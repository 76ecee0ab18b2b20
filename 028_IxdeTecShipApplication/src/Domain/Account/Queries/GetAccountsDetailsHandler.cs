/*
 * Loads active accounts in any of the requested groups, with their rank, a current-hire flag,
 * custom user fields and every group each account belongs to. The SQL returns one row per account,
 * user field and matching group. Dapper maps each row to a new account object, and the rows are
 * then merged by Id. Finally, one GetGroupsForAccount request per account, sent through the
 * mediator, fills GroupIds.
 */
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Account.Queries
{
    public class GetAccountsDetailsHandler : BaseHandler, IRequestHandler<GetAccountsDetailsQuery, IEnumerable<AccountDetailsDto>>
    {
        private readonly IMediator _mediator;

        public GetAccountsDetailsHandler(DbConnection dbConnection, IMediator mediator)
            : base(dbConnection)
        {
            _mediator = mediator;
        }

        public async Task<IEnumerable<AccountDetailsDto>> Handle(GetAccountsDetailsQuery request, CancellationToken cancellationToken)
        {
            // A null or zero USR_ROWSTATUS counts as active. HasHire is 1 when a hire period
            // covers the current UTC day, because :UtcNow is cut to its date before the
            // comparison. The inner membership join drops accounts that are outside
            // AccountGroupIds.
            var accountsSql = @"
            SELECT 
                du.USR_USERID Id,
                du.USR_EMAIL Email,
                du.USR_NAME Name,
                dr.RAN_RANK Rank,
                du.USR_VESSELUSER IsStationary,
                du.USR_PROVISIONINGPASSWORD ProvisioningPassword,
                du.USR_CANNOTCHANGEPW CannotChangePassword,
                CASE WHEN dh.USR_USERID IS NOT NULL THEN 1 ELSE 0 END AS HasHire,
                du3.UFT_NAME UserFieldName,
                du2.USF_FIELDVALUE UserFieldValue
            FROM DV_USER du
            LEFT JOIN DV_RANK dr ON dr.RAN_RANKID = du.RAN_RANKID
                AND NVL(dr.RAN_ROWSTATUS, 0) = 0
            LEFT JOIN DV_HIRE dh ON dh.USR_USERID = du.USR_USERID
                AND to_date(TO_CHAR(:UtcNow, 'DDMMYYYY'), 'DDMMYYYY') >= hir_from
                AND to_date(TO_CHAR(:UtcNow, 'DDMMYYYY'), 'DDMMYYYY') <= hir_to
            LEFT JOIN DV_USERFIELD du2 ON du2.USR_USERID = du.USR_USERID
            LEFT JOIN DV_USERFIELDTYPE du3 ON du3.UFT_USERFIELDTYPEID = du2.UFT_USERFIELDTYPEID
            JOIN DV_USERGROUPMEMBER usgm ON du.USR_USERID = usgm.USR_USERID AND USGM.USG_USERGROUPID IN :AccountGroupIds 
            WHERE NVL(du.USR_ROWSTATUS, 0) = 0";

            // splitOn starts the UserFieldEntity at UserFieldName, and every earlier column fills
            // the account.
            var accounts = await _dbConnection.QueryAsync<AccountDetailsDto, UserFieldEntity, AccountDetailsDto>(
                accountsSql,
                (account, userField) =>
                {
                    // An account with no user fields still yields one row whose field columns are
                    // null, and this check keeps that row out of the dictionary.
                    if(userField?.UserFieldName != null)
                    {
                        if(userField?.UserFieldValue != null)
                        {
                            account.UserFields.TryAdd(userField.UserFieldName, userField.UserFieldValue);
                        }
                    }

                    return account;
                },
                new { AccountGroupIds = request.AccountGroupIds, UtcNow = DateTime.UtcNow },
                splitOn: "UserFieldName");

            // Example: account 5 with fields A and B, in two matching groups, arrives as four
            // objects. Grouping keeps the first object and gives it both A and B; for a repeated
            // field name, the first value wins.
            accounts = accounts.GroupBy(x => x.Id)
                .Select(x =>
                {
                    var account = x.First();
                    account.UserFields = x.SelectMany(k => k.UserFields)
                        .GroupBy(b => b.Key)
                        .ToDictionary(k => k.Key, v => v.First().Value);

                    return account;
                });

            foreach (var account in accounts)
            {
                // GroupIds holds all of the account's memberships, not only those in
                // AccountGroupIds, and this costs one query per account.
                var groupIds = await _mediator.Send(new GetGroupsForAccount(account.Id), cancellationToken);
                account.GroupIds = groupIds;
            }

            return accounts;
        }
    }
}
