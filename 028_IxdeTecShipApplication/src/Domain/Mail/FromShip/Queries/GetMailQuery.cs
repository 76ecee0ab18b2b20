/*
 * Looks up one outbound mail by its id. The handler passes a WHERE clause with the :OutBoundMailId
 * placeholder and the request record itself as the parameter object to MailHandler.GetMailsWhere,
 * and returns the first match or null.
 */
using IxdeTec.Ship.Application.Dtos.Mail;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Mail.FromShip.Queries;

/// <summary>
/// Reads mails identified by id
/// </summary>
public record GetMailQuery(long OutBoundMailId) : IRequest<MailDto>;

public class GetMailQueryHandler(DbConnection dbConnection) : MailHandler(dbConnection), IRequestHandler<GetMailQuery, MailDto>
{
    public async Task<MailDto> Handle(GetMailQuery request, CancellationToken cancellationToken)
    {
        var mails = await GetMailsWhere("WHERE do.OBM_OUTBOUNDMAILID = :OutBoundMailId", request);
        return mails.FirstOrDefault();
    }
}
