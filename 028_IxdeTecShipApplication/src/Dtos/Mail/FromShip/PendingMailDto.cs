/*
 * Extends MailDto with a compressed size and an attachment flag.
 */
namespace IxdeTec.Ship.Application.Dtos.Mail.FromShip;

public class PendingMailDto : MailDto
{
    public int CompressedSize { get; set; }
    public bool Attachment { get; set; }
}
