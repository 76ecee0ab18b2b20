/*
 * Carries two optional date-time bounds, From and To; a null leaves that side of the range open.
 */
namespace IxdeTec.Ship.Application.Dtos.Mail;

public class MailListFilterDto
{
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
}
