/*
 * Contract for sending a status object of type T to the platform.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LanvoTec.Services.ServiceStatus;

public interface IServiceStatusService<T>
	where T : class
{
	public Task ReportServiceStatus(T status, CancellationToken cancellationToken);
}
