using System.Threading.Tasks;

namespace IxdeTec.Transmission.Client.Services.Link.LinkWindowsProcessManager;

public interface ILinkWindowsProcessManager
{
    #region Methods

    /// <summary>
    /// Each tuple pairs a success flag with a message string.
    /// </summary>
    Task<(bool, string)> StartOrInstallLinkAsync();

    Task<(bool, string)> UpdateLinkAsync();

    #endregion
}
