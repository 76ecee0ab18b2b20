using System.DirectoryServices;
using BranoLin.Client.Worker.Service.Db.Entities;
using Dorrano.Identity.Shared.Dtos;

namespace BranoLin.Client.Worker.Service.Helpers;

public static class ActiveDirectoryEntryHelper
{
    private const int LdapPort = 389;
    private const int LdapsPort = 636;

    public static (string ActiveLdapPath, string InactiveLdapPath) GetLdapPathsFromConfiguration(AdProvisioningConfigurationEntity config)
    {
        // "corp.example.com" becomes "DC=corp,DC=example,DC=com".
        var domainParts = config.ConnectionSettings.Domain.Split('.')
            .Select(x => "DC=" + x);

        var domain = string.Join(',', domainParts);

        var ldapConnectionActive = $"LDAP://{config.ConnectionSettings.Host}/{config.OuSettings.OuPath},{domain}";
        // No inactive OU gives an empty path, which callers must check before using it.
        var ldapConnectionArchive = !string.IsNullOrEmpty(config.OuSettings.InactiveOuPath)
            ? $"LDAP://{config.ConnectionSettings.Host}/{config.OuSettings.InactiveOuPath},{domain}"
            : string.Empty;

        return (ldapConnectionActive, ldapConnectionArchive);
    }

    public static DirectoryEntry CreateEntry(string path, AdProvisioningConnectionSettingsDto connectionSettings)
    {
        // The authentication type follows the port, so the host string alone selects LDAPS or a
        // signed and sealed session.
        return new DirectoryEntry(path, connectionSettings.Username, connectionSettings.Password, GetAuthenticationTypes(connectionSettings.Host));
    }

    /// <summary>
    /// Sets the port used for password changes to the port of the configured host.
    /// On non-LDAPS ports the password is sent with clear text encoding.
    /// </summary>
    public static void UseSessionForPasswordChanges(DirectoryEntry entry, AdProvisioningConnectionSettingsDto connectionSettings)
    {
        var port = GetPort(connectionSettings.Host);
        // Password changes use the same port as the configured host.
        entry.Options.PasswordPort = port;

        if (port != LdapsPort)
        {
            entry.Options.PasswordEncoding = PasswordEncodingMethod.PasswordEncodingClear;
        }
    }

    /// <summary>
    /// Authentication types for the provisioning credentials.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item><description>:636 LDAPS - <c>Secure | SecureSocketsLayer</c>.</description></item>
    /// <item><description>Any other port - <c>Secure | Signing | Sealing</c>.</description></item>
    /// </list>
    /// </remarks>
    private static AuthenticationTypes GetAuthenticationTypes(string host)
    {
        // Only port 636 turns on SSL; any other port, including an explicit non-default one, uses
        // signing and sealing.
        return GetPort(host) == LdapsPort
            ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer
            : AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;
    }

    /// <summary>
    /// The port taken from the host (e.g. <c>host:636</c>), or the default LDAP port :389 when none is given
    /// or the host can't be parsed.
    /// </summary>
    private static int GetPort(string host)
    {
        // "dc1:636" gives 636 and "dc1" gives 389; a host that cannot be parsed also gives 389.
        return Uri.TryCreate($"ldap://{host}", UriKind.Absolute, out var uri) ? uri.Port : LdapPort;
    }
}
