/*
 * Gives one user's per-day totals of sent outbound mails, with status 3. For each day it returns
 * the number of mails and the sum of their compressed sizes. It follows the all-users summary,
 * with an extra filter on the user id.
 */
using IxdeTec.Ship.Application.Dtos.Mail.ToShip;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Mail.FromShip.Queries.User;

public class SummaryMailQuery : IRequest<IEnumerable<MailSummaryDto>>
{
    public long UserId { get; set; }
    public uint Days { get; set; }
}

public class SummaryMailUserQueryHandler(DbConnection dbConnection)
    : BaseHandler(dbConnection), IRequestHandler<SummaryMailQuery, IEnumerable<MailSummaryDto>>
{
    public Task<IEnumerable<MailSummaryDto>> Handle(SummaryMailQuery query, CancellationToken cancellationToken)
    {
        // Days is unsigned, and 0 chooses the query without a date limit. For Days = 3, rows after
        // midnight of the day before yesterday are counted, so today and the two days before are
        // covered.
        var queryString = query.Days switch
        {
            0 => """
SELECT count(obm.obm_outboundmailid) NumberOfMails,
                        sum(obm.obm_compsize) TotalSize,
                        TRUNC(obm.obm_time) Time
                        FROM dv_outboundmail obm
                        WHERE obm.obm_status = 3
                        AND obm.usr_userid = :userid
                        GROUP BY TRUNC(obm.OBM_TIME)
""",
            _ => """
SELECT count(obm.obm_outboundmailid) NumberOfMails,
                        sum(obm.obm_compsize) TotalSize,
                        TRUNC(obm.obm_time) Time
                        FROM dv_outboundmail obm
                        WHERE obm.obm_status = 3
                        AND obm.usr_userid = :userid
                        AND obm.OBM_TIME > TRUNC(get_utc_date()) - (:days - 1)
                        GROUP BY TRUNC(obm.OBM_TIME)
""",
        };

        // Days is sent even when the chosen query has no date bound, which leaves that parameter
        // unused.
        return _dbConnection.QueryAsync<MailSummaryDto>(queryString, new { query.UserId, query.Days });
    }
}
