/*
 * Lists inbound mails that have a recipient row for one user, newest first, optionally limited to
 * recent days. The handler maps each row through UnparsedMailDto.Parse into a MailDto. It then
 * awaits InitializeAttachments on every result before returning the list.
 */
using IxdeTec.Ship.Application.Dtos.Mail;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Mail.ToShip.Queries
{
    /// <summary>Retrieves all shore initiated mails sent to a specific user</summary>
    public class ListUserMailQuery : IRequest<IEnumerable<MailDto>>
    {
        /// <summary>
        /// Bound to :UserId and matched against DV_MAILRECIPIENT.
        /// </summary>
        public long UserId { get; set; }
        /// <summary>
        /// 0 means no age filter.
        /// </summary>
        public uint Days { get; set; }
    }

    public class ListUserMailQueryHandler : MailHandler, IRequestHandler<ListUserMailQuery, IEnumerable<MailDto>>
    {
        public ListUserMailQueryHandler(DbConnection dbConnection) : base(dbConnection) { }

        public async Task<IEnumerable<MailDto>> Handle(ListUserMailQuery query, CancellationToken cancellationToken)
        {
            // The constant NULL SplitOn column gives Dapper's two-type mapping a split point. The
            // second mapped object is discarded.
            var sql = "SELECT ibm.IBM_INBOUNDMAILID Id,\r\n                               ibm.IBM_TIME Time,\r\n                               ibm.IBM_TO Receivers,\r\n                               ibm.IBM_FROM Sender,\r\n                               ibm.IBM_SUBJECT Subject,\r\n                               ibm.IBM_COMPSIZE TotalSize,\r\n                               ibm.IBM_STATUS Status,\r\n                               ibm.IBM_CC Cc,\r\n                               ibm.IBM_BCC Bcc,\r\n                               NULL SplitOn\r\n                        FROM DV_INBOUNDMAIL ibm, DV_MAILRECIPIENT mrp\r\n                        WHERE mrp.USR_USERID = :UserId\r\n                              AND ibm.IBM_INBOUNDMAILID = mrp.IBM_INBOUNDMAILID";
            if (query.Days > 0)
            {
                // For example, Days = 2 gives IBM_TIME > TRUNC(get_utc_date() - 3), which is after
                // the start of the day three days back.
                sql += " AND ibm.IBM_TIME > TRUNC(get_utc_date() - :Days - 1)";
            }

            // The ORDER BY is appended last because it must follow the optional filter.
            sql += " ORDER BY ibm.IBM_TIME DESC";
            // QueryAsync buffers by default. WhenAll and the returned sequence therefore enumerate
            // the same MailDto instances, so the returned mails carry their initialized
            // attachments.
            var mails = await _dbConnection.QueryAsync<UnparsedMailDto, object, MailDto>(sql, (UnparsedMailDto mail, object _) => mail.Parse(), new { query.UserId, query.Days }, splitOn: "SplitOn");
            await Task.WhenAll(mails.Select(x => x.InitializeAttachments()));
            return mails;
        }
    }
}
