using IxdeTec.Transmission.Client.Services.Environment;
using IxdeTec.Transmission.Client.Services.MemoryCache.Link;
using System;
using System.Threading.Tasks;

namespace IxdeTec.Transmission.Client.Services.Link.LinkInstallationDetailsRetriever;

/// <summary>
/// Handles the retrieval of the installation id pertaining to this link's installation.
/// The retrieval is done via two options:
/// 1. Fetching the activation code from the DP server and parsing the installation id from it
/// 2. If the customer already has an activation code, parsing the installation id from that
/// </summary>
public interface ILinkInstallationDetailsRetriever
{
    #region Methods

    /// <summary>
    /// Returns the installation id, which may be null, with a flag; skipCache forces a fresh lookup
    /// instead of the cached value.
    /// </summary>
    Task<(Guid?, bool)> GetLinkInstallationIdAsync(bool skipCache = false);

    /// <summary>
    /// Null when no activation code can be obtained.
    /// </summary>
    Task<string?> GetActivationCodeAsync();

    #endregion
}
