/*
 * Message body holding a Serilog level, read from JSON "logLevel" as an enum name; it defaults to
 * Information.
 */
using System.Text.Json.Serialization;

using Serilog.Events;

namespace LanvoTec.ClientNotification.Message
{
    public class SetLogLevelMessage
    {
        [JsonPropertyName("logLevel")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public LogEventLevel LogLevel { get; set; } = LogEventLevel.Information;
    }
}
