/*
 * Groups a mail's sender id and sender address with its receiver, Cc and Bcc address lists;
 * MailDto inherits these fields.
 */
namespace IxdeTec.Ship.Application.Dtos.Mail;

public class SenderReceivers
{
    public ulong SenderId { get; set; }
    public AddressDto? Sender { get; set; }
    public IEnumerable<AddressDto> Receivers { get; set; }
    public IEnumerable<AddressDto>? Cc { get; set; }
    public IEnumerable<AddressDto>? Bcc { get; set; }
}
