/*
 * Reads the ship's settings for copying outgoing mail to a designated account, and whether copying
 * applies to a given sender. The query starts from dv_vessel and joins the copy recipient's
 * account, company and active groups linked to that vessel. Dapper maps at most one row into the
 * settings object, which includes the recipient's own protocol options.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.Worker.Service.Entities.Mail;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Worker.Service.Domain.Mail.Queries;

public record GetMailCopiesSettings(string FromAddress) : IRequest<MailCopySettings>;

public class GetMailCopiesSettingsHandler : IRequestHandler<GetMailCopiesSettings, MailCopySettings>
{
    private DbConnection _dbConnection;

    public GetMailCopiesSettingsHandler(DbConnection _dbConnection)
    {
        this._dbConnection = _dbConnection;
    }

    public async Task<MailCopySettings> Handle(GetMailCopiesSettings request, CancellationToken cancellationToken)
    {
        // The CTE resolves the sender by email or alias, ignoring case. Enabled is 1 only when the
        // vessel's copy flag is set and the first matching sender row is a vessel user, so a
        // non-ship or unknown sender gets 0.
        var query = """
                    WITH is_vessel_user AS (
                        SELECT usr.USR_VESSELUSER
                        FROM DV_USER usr
                        LEFT JOIN DV_ALIAS ali ON usr.USR_USERID = ali.USR_USERID
                        WHERE lower(usr.USR_EMAIL) = lower(:FromAddress)
                            OR lower(ali.ALS_ALIAS) = lower(:FromAddress)
                    )
                    SELECT
                        CASE
                            WHEN nvl(v.VES_COPYMSGFROMSHIP, 0) = 1
                                AND nvl((SELECT USR_VESSELUSER FROM is_vessel_user WHERE ROWNUM = 1), 0) = 1
                            THEN 1
                            ELSE 0
                        END AS Enabled,
                        v.VES_COPYFROMSUBJECTPRE AS SubjectPrefix,
                        v.USR_COPYMSGFROMSHIP AS RecipientId,
                        usr.USR_EMAIL AS Email,
                        max(LEAST(vug.VUG_POP, v.VES_POPSUPPORT)) AS Pop3Enabled,
                        max(LEAST(vug.VUG_IMAP, v.VES_IMAPSUPPORT)) AS ImapEnabled,
                        max(LEAST(vug.VUG_SMTPRELAY, v.VES_SMTPRELAYSUPPORT)) AS SmtpRelayEnabled,
                        max(nvl(com.COM_USEPUBLICIMAP, 0)) AS UsePublicImap,
                        max(nvl(usr.USR_IGNOREPUBLICIMAP, 0)) AS IgnorePublicImap,
                        max(nvl(usr.USR_VESSELUSER, 0)) AS IsShipUser
                    FROM dv_vessel v
                    JOIN dv_user usr ON usr.USR_USERID = v.USR_COPYMSGFROMSHIP
                    JOIN DV_COMPANY com ON usr.COM_COMPANYID = com.COM_COMPANYID
                    JOIN DV_USERGROUPMEMBER ugm ON ugm.USR_USERID = v.USR_COPYMSGFROMSHIP
                    JOIN DV_USERGROUP ug ON ugm.USG_USERGROUPID = ug.USG_USERGROUPID
                        AND ug.USG_ROWSTATUS = 0
                    JOIN dv_vesselusg vug ON ug.usg_usergroupid = vug.usg_usergroupid
                        AND vug.ves_vesselid = v.ves_vesselid
                    GROUP BY
                        v.VES_COPYMSGFROMSHIP,
                        v.USR_COPYMSGFROMSHIP,
                        v.VES_COPYFROMSUBJECTPRE,
                        usr.USR_EMAIL
                    """;

        // If the recipient lacks a company or an active group tied to the vessel, the inner joins
        // drop every row and QueryFirstOrDefaultAsync returns the type's default instead of
        // settings. The grouping merges the rows that come from each group membership.
        // max(LEAST(...)) keeps a protocol enabled when any group grants it and the vessel
        // supports it.
        var result = await _dbConnection.QueryFirstOrDefaultAsync<MailCopySettings>(query, new
        {
            FromAddress = request.FromAddress
        });

        return result;
    }
}
