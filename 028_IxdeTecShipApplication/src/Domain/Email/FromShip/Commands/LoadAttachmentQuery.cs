using MediatR;
namespace IxdeTec.Ship.Application.Domain.Email.FromShip.Commands;

/// <summary>
/// Yields null when no stream can be returned.
/// </summary>
public class LoadAttachmentQuery: IRequest<Stream?>
{
    public long MailId { get; set; }
    public string AttachmentName { get; set; }
}
