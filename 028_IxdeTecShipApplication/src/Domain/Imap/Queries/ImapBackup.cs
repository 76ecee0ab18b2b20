/*
 * Asks the backup service to start a backup; carries no data.
 */
using IxdeTec.Ship.Application.Dtos.Imap;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Imap.Queries;

public class ImapBackup : IRequest<(ImapResponseDto, ErrorResult)>
{
}
