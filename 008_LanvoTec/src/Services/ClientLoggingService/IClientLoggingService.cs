/*
 * Contract for sending a ClientLogs batch to the server asynchronously, with support for
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

using LanvoTec.Services.ClientLoggingService.Dto;

namespace LanvoTec.Services.ClientLoggingService
{
    public interface IClientLoggingService
    {
        Task SendLogsToServer(ClientLogs clientLogs, CancellationToken cancellationToken);
    }
}
