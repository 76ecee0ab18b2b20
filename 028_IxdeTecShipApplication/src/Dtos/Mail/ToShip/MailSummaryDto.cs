/*
 * Summarises a batch of mails as a count, a total size and one time value.
 */
namespace IxdeTec.Ship.Application.Dtos.Mail.ToShip;

public class MailSummaryDto
{
    public int NumberOfMails { get; set; }
    public int TotalSize { get; set; }
    public DateTime Time { get; set; }
}
