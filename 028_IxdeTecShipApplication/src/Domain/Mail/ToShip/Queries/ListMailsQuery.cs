/*
 * Lists inbound mails with status 5, optionally limited to a From-inclusive, To-exclusive time
 * window. The handler builds the WHERE clause step by step and passes it, with the times after
 * AsUtc, to MailHandler.GetInboundMailsWhere.
 */
using IxdeTec.Ship.Application.Dtos.Mail;
using IxdeTec.Ship.Application.Extensions;
using IxdeTec.Ship.Common.Mediation;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Mail.ToShip.Queries;

public record ListMailsQuery(
    DateTime? From = null,
    DateTime? To = null)
    : IRequest<IEnumerable<MailDto>>;

public class ListMailsQueryHandler(DbConnection dbConnection) : MailHandler(dbConnection), IRequestHandler<ListMailsQuery, IEnumerable<MailDto>>
{
    public Task<IEnumerable<MailDto>> Handle(ListMailsQuery query, CancellationToken cancellationToken)
    {
        var where = "WHERE di.IBM_STATUS = 5";

        if (query.From.HasValue)
        {
            where += " AND di.IBM_TIME >= :FromTime";

        }

        if (query.To.HasValue)
        {
            where += " AND di.IBM_TIME < :ToTime";
        }

        // For example, with only From set the clause is "WHERE di.IBM_STATUS = 5 AND di.IBM_TIME
        // >= :FromTime". ToTime is still passed in that case.
        return GetInboundMailsWhere(where, new
        {
            FromTime = query.From.AsUtc(),
            ToTime = query.To.AsUtc()
        });
    }
}
