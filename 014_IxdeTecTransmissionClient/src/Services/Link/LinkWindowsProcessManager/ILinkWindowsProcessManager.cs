/*
 * Contract for starting, installing or updating the link process, where each call reports success
 * and an error message.
 */
using System.Threading.Tasks;

namespace IxdeTec.Transmission.Client.Services.Link.LinkWindowsProcessManager;

public interface ILinkWindowsProcessManager
{
    #region Methods

    Task<(bool Succeeded, string ErrorMessage)> StartOrInstallLinkAsync();

    Task<(bool Succeeded, string ErrorMessage)> UpdateLinkAsync();

    #endregion
}
