// The shore transmission contracts' mail priorities (AvailableMail.priority, the ship's
// OBM_PRIORITY), written from MailSieve's switch over a uint. 0-2 as the ship's MIME priorities
// (NonUrgent, Normal, Urgent; the ship files its outgoing mail with 1), 3 and 5 by their names.
namespace Transmission.Shared.Enums.Mail;

public static class MailPriority
{
    public const uint NONURGENT = 0;
    public const uint VERYNORMAL = 1;
    public const uint URGENT = 2;
    public const uint LEVEL_3 = 3;
    public const uint CRITICAL = 4;
    public const uint LEVEL_5 = 5;
}
