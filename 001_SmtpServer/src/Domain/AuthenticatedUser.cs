/*
 * Mutable record of a session's identity. UserActivityService checks AppPasswordAccountId first,
 * then OAuth2Token, to choose how to log activity.
 */
namespace Smtp.Server.Domain
{
    public record AuthenticatedUser
    {
        public long? AccountId { get; set; }
        public string Username { get; set; }
        public string OAuth2Token { get; set; }
        public long? AppPasswordAccountId { get; set; }
        public string AppPasswordAccountEmail { get; set; } 
    }
}
