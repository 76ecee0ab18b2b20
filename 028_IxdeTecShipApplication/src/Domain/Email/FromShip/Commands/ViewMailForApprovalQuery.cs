using MediatR;
using IxdeTec.Ship.Application.Dtos.Mail.FromShip;

namespace IxdeTec.Ship.Application.Domain.Email.FromShip.Commands;

/// <summary>
/// Carries only the id of the mail to open.
/// </summary>
public class ViewMailForApprovalQuery : IRequest<OpenMailDto>
{
    public long MailId { get; set; }
}
