/*
 * Status reporter; the contravariant T lets a reporter of a base type serve derived status types.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LanvoTec.Services.ServiceStatus
{
    public interface IServiceStatusService<in T> where T : class
    {
        Task ReportServiceStatus(T status, CancellationToken cancellationToken);
    }
}
