/*
 * Contract for writing a named installer to a given disk path asynchronously, cancellable through
 * the token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LanvoTec.Client.API.Services.Base
{
    // ReSharper disable once InconsistentNaming
    public interface IDownloadInstallerService
    {
        Task DownloadInstallerToDisk(string installer, string installerPath, CancellationToken cancellationToken);
    }
}
