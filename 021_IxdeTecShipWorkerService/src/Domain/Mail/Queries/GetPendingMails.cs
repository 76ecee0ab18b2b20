/*
 * Loads every DV_PENDINGMAIL row whose PEM_STATUS is 0 as PendingMailEntity objects. Columns are
 * aliased to the property names so Dapper maps them by name.
 */
using Dapper;
using System.Data.Common;
using MediatR;
using IxdeTec.Ship.Worker.Service.Entities.Mail;

namespace IxdeTec.Ship.Worker.Service.Domain.Mail.Queries;

public record GetPendingMails() : IRequest<IEnumerable<PendingMailEntity>>;

public class GetPendingMailsHandler(DbConnection dbConnection)
    : IRequestHandler<GetPendingMails, IEnumerable<PendingMailEntity>> 
{
    public async Task<IEnumerable<PendingMailEntity>> Handle(GetPendingMails request, CancellationToken cancellationToken)
    {
        // From, To and Size are quoted because they clash with SQL keywords. Quoted aliases keep
        // their exact case, which must match the property names. PEM_DUALOGMAILID fills
        // GarratoMailId.
        var sql = @"SELECT 
    PEM_PENDINGMAILID AS PendingMailId,
    VES_VESSELID AS ShipId,
    USR_USERID AS UserId,
    PEM_FROM AS ""From"",
    PEM_TO AS ""To"",
    PEM_CC AS CC,
    PEM_BCC AS Bcc,
    PEM_SUBJECT AS Subject,
    PEM_TIME AS Time,
    PEM_SIZE AS ""Size"",
    PEM_STATUS AS Status,
    PEM_FILENAME AS Filename,
    PEM_DUALOGMAILID AS GarratoMailId,
    PEM_MIMEMESSAGEID AS MimeMessageId
FROM DV_PENDINGMAIL
WHERE PEM_STATUS = 0";
        
        return await dbConnection.QueryAsync<PendingMailEntity>(sql);
    }
}
