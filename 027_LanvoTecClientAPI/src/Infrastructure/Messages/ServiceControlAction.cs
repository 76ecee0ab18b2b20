/*
 * Start, Stop and Restart actions, numbered 0 to 2 by declaration order.
 */
namespace LanvoTec.Client.API.Infrastructure.Messages
{
    public enum ServiceControlAction
    {
        Start,
        Stop,
        Restart
    }
}
