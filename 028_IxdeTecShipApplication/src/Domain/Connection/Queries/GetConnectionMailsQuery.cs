/*
 * Request for the mails that connection Id moved in the given Direction.
 */
using IxdeTec.Ship.Application.Dtos.Connection;
using IxdeTec.Ship.Application.Dtos.Mail;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Connection.Queries;

public class GetConnectionMailsQuery : IRequest<IEnumerable<MailDto>>
{
    public long Id { get; set; }
    public MailDirection Direction { get; set; }
}
