/*
 * Log batch posted as JSON to the server's client-log publish endpoint.
 */
namespace LanvoTec.Services.ClientLoggingService.Dto;

public class ClientLogs
{
    public string ServiceName { get; set; }

    public DateTimeOffset Start { get; set; }

    public TimeSpan Length { get; set; }
    
    public ICollection<string> LogLines { get; set; }

}
