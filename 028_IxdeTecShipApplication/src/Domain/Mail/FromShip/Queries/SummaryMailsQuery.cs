/*
 * Counts sent outbound mails (status 3) per calendar day and adds up their compressed sizes,
 * across all users.
 */
using IxdeTec.Ship.Application.Dtos.Mail.ToShip;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Mail.FromShip.Queries;

public class SummaryMailsQuery : IRequest<IEnumerable<MailSummaryDto>>
{
    public int Days { get; set; }
}

public class SummaryMailsUserQueryHandler(DbConnection dbConnection)
    : BaseHandler(dbConnection), IRequestHandler<SummaryMailsQuery, IEnumerable<MailSummaryDto>>
{
    public Task<IEnumerable<MailSummaryDto>> Handle(SummaryMailsQuery query, CancellationToken cancellationToken)
    {
        // Days 0 selects every day ever. Otherwise, the lower bound is midnight today minus (Days
        // − 1). For Days = 7 that is midnight six days ago, so today and the six days before are
        // grouped.
        var queryString = query.Days switch
        {
            0 => """
SELECT count(obm.OBM_OUTBOUNDMAILID) NumberOfMails,
                        TRUNC(obm.obm_time) Time,
                        SUM(obm.OBM_COMPSIZE) TotalSize
                        FROM DV_OUTBOUNDMAIL obm WHERE obm.OBM_STATUS = 3
                        GROUP BY TRUNC(obm.OBM_TIME)
""",
            _ => """
SELECT count(obm.OBM_OUTBOUNDMAILID) NumberOfMails,
                        TRUNC(obm.obm_time) Time,
                        SUM(obm.OBM_COMPSIZE) TotalSize
                        FROM DV_OUTBOUNDMAIL obm WHERE obm.OBM_STATUS = 3
                        AND obm.OBM_TIME > TRUNC(get_utc_date()) - (:Days - 1)
                        GROUP BY TRUNC(obm.OBM_TIME)
""",
        };

        return _dbConnection.QueryAsync<MailSummaryDto>(queryString, new { query.Days });
    }
}
