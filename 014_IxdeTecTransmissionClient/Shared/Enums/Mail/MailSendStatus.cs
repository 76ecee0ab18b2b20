// The shore transmission contracts' send status of an offered mail (AvailableMail.send_status),
// written from 014's uses (MailSieve, FileToUpload).
namespace Transmission.Shared.Enums.Mail;

public enum MailSendStatus
{
    Sent = 0,
    // offered whatever the carrier level and size limits say
    SKIP_WORKFLOW = 1
}
