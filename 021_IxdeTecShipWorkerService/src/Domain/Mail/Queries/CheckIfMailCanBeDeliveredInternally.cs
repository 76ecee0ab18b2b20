/*
 * Finds the active accounts whose address or alias matches any recipient of a mail, with the
 * protocol options that decide how each can receive it. The handler normalises the recipients and
 * runs one grouped query through Dapper, passing the recipient list and the current UTC time. Each
 * row becomes an account plus an optional alias. Rows for the same account are then folded into
 * one object that carries all its matched aliases.
 */
using System.Data.Common;
using IxdeTec.Ship.Worker.Service.Entities.Account;
using Dapper;
using MediatR;
using MimeKit;

namespace IxdeTec.Ship.Worker.Service.Domain.Mail.Queries;

public record CheckIfMailCanBeDeliveredInternally(IEnumerable<string> Recipients) : IRequest<IEnumerable<AccountWithMailDeliveryOption>>
{
}

public class CheckIfMailCanBeDeliveredInternallyHandler : IRequestHandler<CheckIfMailCanBeDeliveredInternally, IEnumerable<AccountWithMailDeliveryOption>>
{
    private readonly DbConnection _dbConnection;

    public CheckIfMailCanBeDeliveredInternallyHandler(DbConnection dbConnection)
    {
        _dbConnection = dbConnection;
    }

    public async Task<IEnumerable<AccountWithMailDeliveryOption>> Handle(CheckIfMailCanBeDeliveredInternally request,
        CancellationToken cancellationToken)
    {
        // With no recipients, or only null ones, the recipient list would be empty, so an empty
        // result is returned without touching the database.
        if (!request.Recipients.Any() || request.Recipients.All(x => x == null))
        {
            return [];
        }

        // Each flag is LEAST of the group grant and the vessel's support, so it is 1 only when
        // both allow it; max over the account's groups makes it 1 when any group grants it. The
        // date is cut to whole days so that a hire running through today matches. An account
        // qualifies with such a hire row or when it belongs to the vessel in dv_vessel, and rows
        // with a non-zero rowstatus are excluded.
        var query = """
                    SELECT
                       	usr.USR_USERID Id,
                       	usr.USR_EMAIL Email,
                       	max(LEAST(vug.VUG_POP, ves.VES_POPSUPPORT)) Pop3Enabled,
                       	max(LEAST(vug.VUG_IMAP, ves.VES_IMAPSUPPORT)) ImapEnabled,
                       	max(LEAST(vug.VUG_SMTPRELAY, ves.VES_SMTPRELAYSUPPORT)) SmtpRelayEnabled,
                       	max(nvl(com.COM_USEPUBLICIMAP, 0)) UsePublicImap,
                       	max(nvl(usr.USR_IGNOREPUBLICIMAP, 0)) IgnorePublicImap,
                       	max(nvl(usr.USR_VESSELUSER, 0)) IsShipUser,
                       	ali.ALS_ALIAS Alias
                    FROM DV_USER usr
                    LEFT JOIN DV_ALIAS ali ON usr.USR_USERID = ali.USR_USERID
                    LEFT JOIN DV_USERGROUPMEMBER ugm ON ugm.USR_USERID = usr.USR_USERID
                    LEFT JOIN DV_USERGROUP ug ON ugm.USG_USERGROUPID = ug.USG_USERGROUPID AND nvl(ug.USG_ROWSTATUS, 0) = 0
                    LEFT JOIN dv_vesselusg vug on ug.usg_usergroupid = vug.usg_usergroupid
                    LEFT JOIN dv_vessel ves on vug.ves_vesselid = ves.ves_vesselid
                    LEFT JOIN DV_COMPANY com ON usr.COM_COMPANYID = com.COM_COMPANYID
                    LEFT JOIN DV_HIRE hir ON hir.USR_USERID = usr.USR_USERID
                        AND to_date(TO_CHAR(:UtcNow, 'DDMMYYYY'), 'DDMMYYYY') >= hir.hir_from
                        AND to_date(TO_CHAR(:UtcNow, 'DDMMYYYY'), 'DDMMYYYY') <= hir.hir_to
                    WHERE (lower(usr.USR_EMAIL) IN :Recipients OR LOWER(ali.ALS_ALIAS) IN :Recipients)
                        AND (hir.HIR_TO IS not null
                        		OR usr.VES_VESSELID = (SELECT ves_vesselid FROM dv_vessel)
                    		)
                        AND nvl(usr.usr_rowstatus, 0) = 0
                    GROUP BY usr.USR_USERID, usr.USR_EMAIL, ali.ALS_ALIAS
                    """;
        var userResult = await _dbConnection.QueryAsync<AccountWithMailDeliveryOption, string?, AccountWithMailDeliveryOption>(query, (user, alias) =>
        {
            if (alias != null)
            {
                user.Aliases.Add(alias);
            }
            return user;
        },
        param: new
        {
            Recipients = request.Recipients.Where(x => x != null).Select(x => MimeKit.MailboxAddress.TryParse(x, out var box) ? box.Address : x).Select(x => x.ToLower()),
            UtcNow = DateTime.UtcNow,
        },splitOn: "Alias");

        // Group the users by the unique key
        var groupedUsers = userResult
            .GroupBy(x => x.Id)
            .Select(x =>
            {
                // An account with two aliases arrives as two rows, each object holding one alias;
                // the first object takes both aliases and stands for the account.
                x.First().Aliases = x.SelectMany(k => k.Aliases).ToList();
                return x.First();
            });

        // The grouping is deferred and only runs when the caller enumerates the result.
        return groupedUsers;
    }
}
