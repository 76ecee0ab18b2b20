/*
 * Declares cancellable async operations that start, install or update Link, each returning a
 * LinkProcessResult.
 */
namespace IxdeTec.Ship.Worker.Service.Services.LinkIntegration;

public interface ILinkWindowsProcessManager
{
    Task<LinkProcessResult> StartOrInstallLinkAsync(CancellationToken cancellationToken);
    Task<LinkProcessResult> UpdateLinkAsync(CancellationToken cancellationToken);
}
