/*
 * Summarizes inbound mail for one recipient per calendar day, giving the mail count and the sum of
 * IBM_COMPSIZE grouped by TRUNC of the mail time. Days = 0 covers all mails; any other value keeps
 * only recent days. The handler picks one of two SQL texts and binds UserId and Days from the
 * query.
 */
using IxdeTec.Ship.Application.Dtos.Mail.ToShip;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Mail.ToShip.Queries
{
    public class GetUserMailSummaryQuery : IRequest<IEnumerable<MailSummaryDto>>
    {
        /// <summary>
        /// Bound to the user placeholder; only mails with a DV_MAILRECIPIENT row for this user are
        /// counted.
        /// </summary>
        public long UserId { get; set; }
        /// <summary>
        /// 0 means no time limit. Being uint, it cannot be negative.
        /// </summary>
        public uint Days { get; set; }
    }

    public class GetMailSummaryUserQueryHandler : BaseHandler, IRequestHandler<GetUserMailSummaryQuery, IEnumerable<MailSummaryDto>>
    {
        public GetMailSummaryUserQueryHandler(DbConnection dbConnection) : base(dbConnection) { }

        public Task<IEnumerable<MailSummaryDto>> Handle(GetUserMailSummaryQuery query, CancellationToken cancellationToken)
        {
            // For example, Days = 3 gives IBM_TIME > TRUNC(get_utc_date()) - 2, which covers today
            // and the two days before it. ListUserMailQuery uses TRUNC(get_utc_date() - :Days - 1)
            // instead. The comma join to DV_VESSEL drops mails whose vessel id has no vessel row.
            var sql = query.Days == 0 ? "SELECT count(di.IBM_INBOUNDMAILID) NumberOfMails,\r\n                        sum(di.IBM_COMPSIZE) TotalSize,\r\n                        TRUNC(di.IBM_TIME) Time\r\n                        FROM DV_INBOUNDMAIL di,\r\n                        DV_VESSEL ves,\r\n                        DV_MAILRECIPIENT mrp\r\n                        WHERE di.VES_VESSELID = ves.VES_VESSELID \r\n                        AND mrp.USR_USERID = :UserId AND di.IBM_INBOUNDMAILID = mrp.IBM_INBOUNDMAILID                       \r\n                        GROUP BY TRUNC(di.IBM_TIME)" : "SELECT count(di.IBM_INBOUNDMAILID) NumberOfMails,\r\n                        sum(di.IBM_COMPSIZE) TotalSize,\r\n                        TRUNC(di.IBM_TIME) Time\r\n                        FROM DV_INBOUNDMAIL di,\r\n                        DV_VESSEL ves,\r\n                        DV_MAILRECIPIENT mrp\r\n                        WHERE di.VES_VESSELID = ves.VES_VESSELID \r\n                        AND mrp.USR_USERID = :UserID AND di.IBM_INBOUNDMAILID = mrp.IBM_INBOUNDMAILID\r\n                        AND di.IBM_TIME > TRUNC(get_utc_date()) - (:Days - 1)\r\n                        GROUP BY TRUNC(di.IBM_TIME)";
            return _dbConnection.QueryAsync<MailSummaryDto>(sql, new { query.UserId, query.Days });

        }
    }
}
