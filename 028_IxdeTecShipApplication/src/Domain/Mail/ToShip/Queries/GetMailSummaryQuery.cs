/*
 * Sums inbound mails with status 5 per calendar day, giving a count and the total compressed size
 * for each day from TRUNC on the mail time. Days = 0 means every day; any other value keeps only
 * recent days, including today.
 */
using MediatR;
using IxdeTec.Ship.Application.Dtos.Mail.ToShip;
using System.Data.Common;
using Dapper;

namespace IxdeTec.Ship.Application.Domain.Mail.ToShip.Queries;



public class GetMailSummaryQuery: IRequest<IEnumerable<MailSummaryDto>>
{
    public uint Days { get; set; }
}

public class GetMailSummaryQueryHandler(DbConnection dbConnection) : 
    BaseHandler(dbConnection), IRequestHandler<GetMailSummaryQuery, IEnumerable<MailSummaryDto>>
{
    public Task<IEnumerable<MailSummaryDto>> Handle(GetMailSummaryQuery query, CancellationToken cancellationToken)
    {
        // For Days = 3, the limit is TRUNC(get_utc_date()) - 2, so mail after midnight two days
        // ago counts, covering today and the two days before. Because the comparison is strict,
        // mail stamped exactly at that midnight is left out. The subtraction runs in SQL, so the
        // uint never underflows in C#.
        var sql = query.Days == 0
            ? """
            SELECT count(di.IBM_INBOUNDMAILID) NumberOfMails, 
                        SUM(di.IBM_COMPSIZE) TotalSize,
                        TRUNC(di.IBM_TIME) Time
                        FROM DV_INBOUNDMAIL di WHERE di.IBM_STATUS = 5
                        GROUP BY TRUNC(di.IBM_TIME)
            """
            : """
            SELECT count(di.IBM_INBOUNDMAILID) NumberOfMails, 
                        SUM(di.IBM_COMPSIZE) TotalSize,
                        TRUNC(di.IBM_TIME) Time
                        FROM DV_INBOUNDMAIL di WHERE di.IBM_STATUS = 5 AND di.IBM_TIME > TRUNC(get_utc_date()) - (:Days - 1)
                        GROUP BY TRUNC(di.IBM_TIME)
            """;

        return _dbConnection.QueryAsync<MailSummaryDto>(sql, new { query.Days});
    }
}
