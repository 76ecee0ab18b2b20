/*
 * Declares a MediatR request whose answer pairs backup file entries with an error result.
 */
using System.Data.Common;
using IxdeTec.Ship.Application.Dtos.Imap;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Imap.Queries
{
    public class GetImapBackupFilesQuery : IRequest<(IEnumerable<ImapBackupFileDto>, ErrorResult)>;
}
