/*
 * Lists one user's sent mails (status 3) and labels each of them 'Sent', using MailHandler's
 * shared mail query.
 */
using IxdeTec.Ship.Application.Dtos.Mail;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Mail.FromShip.Queries.User;

public class ListMailQuery : IRequest<IEnumerable<MailDto>>
{
    public long UserId { get; set; }
    public uint Days { get; set; }
}

public class ListMailFromShipUserHandler : MailHandler, IRequestHandler<ListMailQuery, IEnumerable<MailDto>>
{
    public ListMailFromShipUserHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public Task<IEnumerable<MailDto>> Handle(ListMailQuery query, CancellationToken cancellationToken)
    {
        var where = @"WHERE do.OBM_STATUS = 3
                              AND do.USR_USERID = :UserId";

        // Days is unsigned, so 0 means no date limit. For Days = 7, the bound is TRUNC(now − 8),
        // which is midnight eight days back.
        if (query.Days > 0)
        {
            where += " AND do.OBM_TIME > TRUNC(get_utc_date() - :Days - 1)";
        }

        return GetMailsWhere(where, new { query.UserId, query.Days }, "'Sent'", false);
    }
}
