/*
 * Sends a status object to the platform client under the service name stored at registration.
 * Failures are logged, not thrown, so callers can report status without guarding the call
 * themselves.
 */
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Services.ServiceStatus;

internal static class ServiceStatusServiceConstants
{
    /// <summary>
    /// Set by AddServiceStatusReporting. It stays null until that runs.
    /// </summary>
    internal static string ServiceName { get; set; } = null!;
}

public class ServiceStatusService<T> : IServiceStatusService<T>
	where T : class
{
	private readonly ILanvoTecClientService _lanvoTecClientService;
	private readonly ILogger<IServiceStatusService<T>> _logger;

	public ServiceStatusService(ILanvoTecClientService lanvoTecClientService, ILogger<IServiceStatusService<T>> logger)
	{
		_lanvoTecClientService = lanvoTecClientService;
		_logger = logger;
	}

	public async Task ReportServiceStatus(T status, CancellationToken cancellationToken)
	{
		try
		{
			await _lanvoTecClientService.ReportServiceStatus(ServiceStatusServiceConstants.ServiceName, status, cancellationToken);
		}
		catch (Exception e)
		{
			// Every exception is logged and swallowed, including cancellation, so this method
			// never throws.
			_logger.LogWarning("Failed to report service status {ErrorMessage}", [e.Message]);
		}
	}
}
