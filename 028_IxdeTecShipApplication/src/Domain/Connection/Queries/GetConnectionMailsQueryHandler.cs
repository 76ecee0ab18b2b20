/*
 * Answers GetConnectionMailsQuery by passing a connection filter to the mail-reading helpers of
 * the MailHandler base class.
 */
using IxdeTec.Ship.Application.Domain.Mail;
using IxdeTec.Ship.Application.Dtos.Mail;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Connection.Queries;

/// <summary>The mails one connection moved, to the ship (inbound) or from it (outbound).</summary>
public class GetConnectionMailsQueryHandler(DbConnection dbConnection) : MailHandler(dbConnection),
    IRequestHandler<GetConnectionMailsQuery, IEnumerable<MailDto>>
{
    public Task<IEnumerable<MailDto>> Handle(GetConnectionMailsQuery query, CancellationToken cancellationToken)
    {
        // Any value other than Inbound takes the outbound branch; the di and do aliases must match
        // the inbound and outbound SQL of the base class.
        return query.Direction == MailDirection.Inbound
            ? GetInboundMailsWhere("WHERE di.CON_CONNECTIONID = :Id ORDER BY di.IBM_INBOUNDMAILID", new { query.Id })
            : GetMailsWhere("WHERE do.CON_CONNECTIONID = :Id ORDER BY do.OBM_OUTBOUNDMAILID", new { query.Id });
    }
}
