/*
 * Outcome of a data read: done, over the size limit, or disconnected.
 */
namespace Smtp.Server.Utils
{
    public enum SmtpDataReadStatus
    {
        Completed,
        MaxSizeExceeded,
        Disconnected
    }
}
