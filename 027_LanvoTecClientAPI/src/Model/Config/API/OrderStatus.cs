/*
 * Order stages declared in sequence, from ReceivedOnServer (0) through Completed (3).
 */
namespace LanvoTec.Client.API.Model.Config.API
{
    public enum OrderStatus
    {
        ReceivedOnServer,
        ReceivedOnClient,
        InstallersDownloaded,
        Completed
    }
}
