using System;

namespace IxdeTec.Transmission.Client.Services.MemoryCache.Link;

/// <summary>
/// A cache for values pertaining to this link
/// </summary>
public interface ILinkCache
{
    #region Methods

    /// <summary>
    /// Unlike the installation id, the activation code getter is non-nullable.
    /// </summary>
    string GetActivationCode();

    void SetActivationCode(string activationCode);
    
    Guid? GetInstallationId();
    
    /// <summary>
    /// Accepts null, so a missing installation id can be cached as such.
    /// </summary>
    void SetInstallationId(Guid? installationId);

    bool GetLinkInitialized();

    void SetLinkInitialized(bool linkInitialized);

    #endregion
}
