/*
 * Carries a message's sender, its recipients (an empty list by default) and a file path.
 */
namespace Smtp.Server.Domain
{
    public record SmtpMessage
    {
        public string MailFrom { get; set; }
        public List<string> MailRecipients { get; set; } = new();
        public string FilePath { get; set; }
    }
}
