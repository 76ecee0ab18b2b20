/*
 * Header fields of one message; each address field and the subject are nullable.
 */
namespace IxdeTec.Ship.Application.Dtos.Imap.Message;
public class ImapMessageDto
{
    public long Id { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }
    public string? Cc { get; set; }
    public string? Bcc { get; set; }
    public string? Subject { get; set; }
}
