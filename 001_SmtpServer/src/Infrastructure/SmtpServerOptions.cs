/*
 * Init-only server settings; the defaults allow 50 MiB messages and five-minute connection
 * timeouts.
 */
namespace Smtp.Server.Infrastructure
{
    public record SmtpServerOptions
    {
        public long MaxMessageSize { get; init; } = 52428800; // 50MB (52428800 bytes)
        public int ConnectionTimeoutInSeconds { get; init; } = 300;
    }
}
