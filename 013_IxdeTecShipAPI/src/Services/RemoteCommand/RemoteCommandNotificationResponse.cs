/*
 * Defines the JSON body sent back after a remote command, and the two status strings, which equal
 * their property names.
 */
namespace IxdeTec.Ship.API.Services.RemoteCommand;

public class RemoteCommandNotificationResponse
{
    public required Guid Id { get; set; }
    public required object Response { get; set; }
    public required string Status { get; set; }
}

public static class RemoteCommandNotificationResponseStatus
{
    public static string Failed => nameof(Failed);
    public static string Succeeded => nameof(Succeeded);
}
