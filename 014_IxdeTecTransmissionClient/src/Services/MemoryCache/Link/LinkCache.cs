/*
 * Holds the activation code, installation id and link-initialized flag in memory, each read and
 * written under its own lock so access to one value never waits on the others.
 */
using OperatingSystem = System.OperatingSystem;

namespace IxdeTec.Transmission.Client.Services.MemoryCache.Link;

public class LinkCache : ILinkCache
{
    /// <summary>
    /// The locks are static and shared by all instances, while the values belong to each instance,
    /// so a second instance keeps separate values but waits on the same locks.
    /// </summary>
    private static readonly object _activationCodeLock = new object();
    private static readonly object _installationIdLock = new object();
    private static readonly object _linkInitializedLock = new object();

    /// <summary>
    /// Null means no code is cached yet; LinkInstallationDetailsRetriever treats it as a miss and
    /// generates one.
    /// </summary>
    private string? _activationCode = null;
    private Guid? _installationId = null;
    private bool _linkInitialized = false;

    public string? GetActivationCode()
    {
        lock (_activationCodeLock)
        {
            return _activationCode;
        }
    }

    public void SetActivationCode(string? activationCode)
    {
        lock (_activationCodeLock)
        {
            _activationCode = activationCode;
        }
    }

    public Guid? GetInstallationId()
    {
        lock (_installationIdLock)
        {
            return _installationId;
        }
    }

    public void SetInstallationId(Guid? installationId)
    {
        lock (_installationIdLock)
        {
            _installationId = installationId;
        }
    }

    public bool GetLinkInitialized()
    {
        lock(_linkInitializedLock)
        {
            return _linkInitialized;
        }
    }

    public void SetLinkInitialized(bool linkInitialized)
    {
        lock(_linkInitializedLock)
        {
            _linkInitialized = linkInitialized;
        }
    }
}
