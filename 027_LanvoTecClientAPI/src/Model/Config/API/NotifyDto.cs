/*
 * Notification payload holding a topic, a message and optional target service names.
 */
namespace LanvoTec.Client.API.Model.Config.API
{
    public class NotifyDto
    {
        public string Topic { get; set; }
        public string Message { get; set; }
        public string[] ServiceNames { get; set; }
    }
}
