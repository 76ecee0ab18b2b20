/*
 * Custom claim type names for origin subject, origin email, session id and rank.
 */
namespace BranoLin.Client.Utils;

public static class AccessClientClaims
{
    public const string OriginSub = "originsub";
    public const string OriginEmail = "originemail";
    public const string SessionId = "session_id";
    public const string Rank = "rank";
}
