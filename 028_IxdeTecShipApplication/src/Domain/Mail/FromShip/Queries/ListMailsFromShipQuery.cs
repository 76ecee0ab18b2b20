/*
 * Lists outbound mails with status 3, optionally limited to the last Days days and to a From/To
 * window. The handler appends each condition to the WHERE clause and passes that clause, one
 * parameter object and the label 'Sent' to MailHandler.GetMailsWhere.
 */
using IxdeTec.Ship.Application.Dtos.Mail;
using IxdeTec.Ship.Application.Extensions;
using IxdeTec.Ship.Common.Mediation;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Mail.FromShip.Queries;

public record ListMailsQuery(
    uint Days = 0,
    DateTime? From = null,
    DateTime? To = null)
    : IRequest<IEnumerable<MailDto>>;

public class ListMailsFromShipHandler(DbConnection dbConnection) : MailHandler(dbConnection), IRequestHandler<ListMailsQuery, IEnumerable<MailDto>>
{
    public Task<IEnumerable<MailDto>> Handle(ListMailsQuery query, CancellationToken cancellationToken)
    {
        var where = "WHERE do.OBM_STATUS = 3";

        // For example, Days = 2 gives OBM_TIME > TRUNC(get_utc_date() - 3), which is the start of
        // the day three days back. With Days = 0 there is no age filter.
        if (query.Days > 0)
        {
            where += " AND do.OBM_TIME > TRUNC(get_utc_date() - :Days - 1)";
        }

        if (query.From.HasValue)
        {
            where += " AND do.OBM_TIME >= :FromTime";

        }

        if (query.To.HasValue)
        {
            where += " AND do.OBM_TIME < :ToTime";
        }

        // All three values are always passed, even when their condition was not appended. From is
        // inclusive and To is exclusive.
        return GetMailsWhere(where, new { query.Days, FromTime = query.From.AsUtc(), ToTime = query.To.AsUtc() }, "'Sent'") ;
    }
}
