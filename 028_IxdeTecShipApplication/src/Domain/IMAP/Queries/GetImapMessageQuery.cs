/*
 * Loads the header fields (sender, recipients, subject) of one IMAP message, found through its
 * folder-membership id rather than its own message id.
 */
using System.Data.Common;
using IxdeTec.Ship.Application.Dtos.Imap.Message;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Imap.Queries;

public class GetImapMessageQuery : IRequest<ImapMessageDto>
{
    public long MessageInFolderId { get; set; }
}

public class GetImapMessageHandler : BaseHandler, IRequestHandler<GetImapMessageQuery, ImapMessageDto>
{
    public GetImapMessageHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public Task<ImapMessageDto> Handle(GetImapMessageQuery query, CancellationToken cancellationToken)
    {
        // From and To are quoted because FROM is a SQL keyword; Dapper maps each alias onto the
        // DTO property of the same name.
        var sql = @"SELECT imm.IMM_IMAPMESSAGEID Id,
                               imm.IMM_FROM ""From"",
                               imm.IMM_TO ""To"",
                               imm.IMM_CC Cc,
                               imm.IMM_BCC Bcc,
                               imm.IMM_SUBJECT Subject
                        FROM DV_IMAPMESSAGE imm
                        JOIN DV_IMAPMSGINFOLDER mif ON mif.IMM_IMAPMESSAGEID = imm.IMM_IMAPMESSAGEID
                                                    AND mif.MIF_IMAPMSGINFOLDERID = :MessageInFolderId";
        // Dapper binds :MessageInFolderId from the query object; an id that has no folder row
        // gives null.
        return _dbConnection.QueryFirstOrDefaultAsync<ImapMessageDto>(sql , query);
    }
}
