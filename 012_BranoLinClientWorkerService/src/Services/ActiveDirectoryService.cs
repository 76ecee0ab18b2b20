using BranoLin.Client.Worker.Service.Domain;
using BranoLin.Client.Worker.Service.Db.Entities;
using BranoLin.Client.Worker.Service.Helpers;
using Dorrano.Identity.Shared.Dtos;
using System.DirectoryServices;
using System.Text;

namespace BranoLin.Client.Worker.Service.Services;

public class ActiveDirectoryService : IDisposable
{
    /// <summary>
    /// Win32 error 1316: ERROR_USER_EXISTS.
    /// </summary>
    private const int UserExistsExtendedError = 0x00000524;

    /// <summary>
    /// Directory error 8305: the object already exists.
    /// </summary>
    private const int NameExistsExtendedError = 0x00002071;

    /// <summary>
    /// Win32 error or ADSI extended error 1325: ERROR_PASSWORD_RESTRICTION.
    /// The target directory refused the password because it does not satisfy password policy.
    /// </summary>
    private const int PasswordRestrictionExtendedError = 0x0000052D;

    /// <summary>
    /// HRESULT 0x800708C5 (NERR_PasswordTooShort), checked when Windows does not expose ExtendedError directly.
    /// </summary>
    private const int PasswordRestrictionHResult = unchecked((int)0x800708C5);

    /// <summary>
    /// userAccountControl bit that marks an account as disabled.
    /// </summary>
    private const int AccountDisabledFlag = 0x2;

    /// <summary>
    /// userAccountControl value of a normal, enabled user account.
    /// </summary>
    private const int NormalAccountFlag = 0x200;

    public static bool IsPasswordPolicyViolation(Exception exception)
    {
        // The whole InnerException chain is walked because the policy error may be wrapped by
        // outer exceptions.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is DirectoryServicesCOMException { ExtendedError: PasswordRestrictionExtendedError }
                || current.HResult == PasswordRestrictionHResult)
            {
                return true;
            }
        }

        return false;
    }

    private readonly Guid _configId;

    /// <summary>
    /// Connection settings of the configuration, passed to each DirectoryEntry opened against a DC.
    /// </summary>
    private readonly AdProvisioningConnectionSettingsDto _connectionSettings;
    private readonly DirectoryEntry _activeEntry;
    private DirectoryEntry? _inactiveEntry;

    // Directory-wide searches (samAccountName conflict detection, security-group
    // lookups) are issued against the domain root rather than the narrow OU
    // entries, so objects anywhere in the domain are visible.
    private readonly DirectoryEntry _domainEntry;
    private readonly RankSecurityGroupMappingDto[] _rankSecurityGroupMappings;
    private readonly ILogger _logger;
    private readonly Dictionary<string, string?> _groupCnToDnCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _warnedMissingGroups = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Distinguished name of the inactive OU, or <c>null</c> when it is not configured, was
    /// not provided at startup, or could not be opened.
    /// </summary>
    private string? _inactiveOuDn;
    private bool _warnedMissingInactiveOu;

    public ActiveDirectoryService(
        AdProvisioningConfigurationEntity adProvisioningConfig,
        ILogger logger)
    {
        _configId = adProvisioningConfig.Id;
        var (activeOuPath, inactiveOuPath) = ActiveDirectoryEntryHelper.GetLdapPathsFromConfiguration(adProvisioningConfig);
        var connectionSettings = adProvisioningConfig.ConnectionSettings;
        _connectionSettings = connectionSettings;
        _activeEntry = ActiveDirectoryEntryHelper.CreateEntry(activeOuPath, connectionSettings);
        if (!string.IsNullOrEmpty(inactiveOuPath))
        {
            _inactiveEntry = ActiveDirectoryEntryHelper.CreateEntry(inactiveOuPath, connectionSettings);
        }

        // The base DN is derived from the configured AD credential domain, not from the
        // OU path itself. This keeps directory-wide lookups under the configured domain
        // root even when multiple active OUs are configured (OU -> OU rename/move scenario).
        var domainDn = string.Join(',', connectionSettings.Domain.Split('.').Select(part => $"DC={part}"));
        _domainEntry = ActiveDirectoryEntryHelper.CreateEntry($"LDAP://{connectionSettings.Host}/{domainDn}", connectionSettings);
        _rankSecurityGroupMappings = adProvisioningConfig.RankSecurityGroupMappings;
        _logger = logger;

        EnsureActiveOuExists(activeOuPath);
        ResolveOrDropInactiveOu(inactiveOuPath);
    }

    /// <summary>
    /// Binds the configured active OU eagerly so "does this OU exist and is it readable" is a
    /// load-time failure rather than something only the first provisioning attempt discovers.
    /// </summary>
    private void EnsureActiveOuExists(string? activeEntryPath)
    {
        try
        {
            _activeEntry.RefreshCache(new[] { "distinguishedName" });
        }
        catch (Exception exception)
        {
            // The constructor throws here, so Dispose would never be called by the owner; entries
            // opened so far are released first.
            DisposeEntries();
            throw new InvalidOperationException(
                $"The active OU '{activeEntryPath}' configured for ConfigId {_configId} could not " +
                $"be opened. Verify that the OU exists and that the configured account can read it.",
                exception);
        }
    }

    /// <summary>
    /// An unresolvable inactive OU is non-fatal: it is logged as an error and the configuration
    /// keeps provisioning and disabling accounts without an inactive OU.
    /// </summary>
    private void ResolveOrDropInactiveOu(string? inactiveEntryPath)
    {
        if (_inactiveEntry is null)
        {
            return;
        }

        try
        {
            _inactiveEntry.RefreshCache(new[] { "distinguishedName" });
            _inactiveOuDn = _inactiveEntry.Properties["distinguishedName"].Value?.ToString();
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "The inactive OU '{InactiveEntryPath}' configured for ConfigId {ConfigId} could not be opened. Continuing without an inactive OU: accounts will still be provisioned and disabled, but none will be moved to or deleted from it.",
                inactiveEntryPath,
                _configId);

            // After this point _inactiveEntry and _inactiveOuDn are both null, which every
            // inactive-OU branch in this class relies on.
            _inactiveEntry.Dispose();
            _inactiveEntry = null;
            _inactiveOuDn = null;
        }
    }

    public IEnumerable<string> ListUsers(bool listFromInactiveEntry = false)
    {
        if (listFromInactiveEntry && _inactiveEntry is null)
        {
            _logger.LogDebug("Inactive OU entry is missing in configuration: {ConfigId}. Skip user listing from inactive OU.", _configId);
            yield break;
        }

        // PageSize enables paged results, so OUs with more users than the server's size limit are
        // still listed in full.
        using var searcher = new DirectorySearcher(!listFromInactiveEntry ? _activeEntry : _inactiveEntry)
        {
            Filter = "(objectClass=user)"
        };
        searcher.PropertiesToLoad.Add("mail");
        searcher.PageSize = 1000; // Page size to fetch entries in batches

        using var results = searcher.FindAll();
        foreach (SearchResult result in results)
        {
            // Users without a mail attribute are skipped, so they never appear in the listing.
            if (result.Properties.Contains("mail"))
            {
                var email = result.Properties["mail"][0].ToString();
                if (email is not null)
                {
                    yield return email;
                }
            }
        }
    }
    /// <summary>
    /// Deletes a user from the directory tree based on their email. Use this for removing terminated users.
    /// </summary>
    public bool DeleteUser(string email, bool deleteFromInactiveEntry = false)
    {
        if (deleteFromInactiveEntry && _inactiveEntry is null)
        {
            _logger.LogDebug("Inactive OU entry is missing in configuration: {ConfigId}. Skip user deletion from inactive OU.", _configId);
            return false;
        }

        using var searcher = new DirectorySearcher(!deleteFromInactiveEntry ? _activeEntry : _inactiveEntry)
        {
            Filter = $"(mail={LdapFilterEscaper.Escape(email)})"
        };

        var result = searcher.FindOne();
        if (result is null)
        {
            _logger.LogWarning("User with email: {Email} not found.", email);
            return false;
        }

        using var user = result.GetDirectoryEntry();
        // DeleteTree also removes child objects under the user, which a plain Delete would refuse.
        user.DeleteTree();
        user.CommitChanges();

        _logger.LogInformation("User with email: {Email} deleted successfully.", email);

        return true;
    }

    public bool UpsertUser(AccountUserFieldDto account, string? previousEmail = null)
    {
        var hasPreviousEmail = !string.IsNullOrEmpty(previousEmail)
            && !string.Equals(previousEmail, account.Email, StringComparison.OrdinalIgnoreCase);

        // Look up by the current email, then the previous email, then by CN; a match found in the
        // inactive OU is moved back to the active OU.
        var user = FindAndEnsureActive($"(mail={LdapFilterEscaper.Escape(account.Email)})")
            ?? (hasPreviousEmail ? FindAndEnsureActive($"(mail={LdapFilterEscaper.Escape(previousEmail!)})") : null)
            ?? FindAndEnsureActive($"(cn={LdapFilterEscaper.Escape(account.Email)})")
            ?? (hasPreviousEmail ? FindAndEnsureActive($"(cn={LdapFilterEscaper.Escape(previousEmail!)})") : null);

        if (user is not null)
        {
            using (user)
            {
                UpdateUser(user, account);
                // Runs after UpdateUser so attributes are committed under the old RDN first; a
                // failed rename is logged and leaves the update in place.
                TryRenameCn(user, account.Email);
                _logger.LogDebug("Updated user with email: {Email}", account.Email);
                return true;
            }
        }
        else
        {
            if (string.IsNullOrEmpty(account.Password))
            {
                _logger.LogWarning(
                    "Cannot create new AD user for email: {Email} because the provisioning password is unavailable. Skipping creation until it can be decrypted.",
                    account.Email);
                return false;
            }

            var samAccountName = GetSamAccountName(account.Email);
            // Passing excludeDn as null means any holder of the name is a conflict, including an
            // object outside both OUs, since the search covers the whole domain.
            var conflictingDn = FindConflictingSamAccountDn(samAccountName, excludeDn: null);
            if (conflictingDn is not null)
            {
                _logger.LogError(
                    "Cannot create AD user for email: {Email}. The samAccountName '{SamAccountName}' is already used by '{ConflictingDn}'. Resolve the duplicate object manually.",
                    account.Email,
                    samAccountName,
                    conflictingDn);
                return false;
            }

            // The new object is not written until UpdateUser commits; the CN is escaped because
            // email characters such as ',' or '+' are special in DNs.
            var newUser = _activeEntry.Children.Add($"CN={DistinguishedNameEscaper.Escape(account.Email)}", "user");
            try
            {
                UpdateUser(newUser, account, isNewUser: true);
                _logger.LogInformation("Created user with email: {Email}", account.Email);
                return true;
            }
            finally
            {
                newUser.Dispose();
            }
        }
    }

    /// <summary>
    /// Finds the object matching <paramref name="ldapFilter"/> while making sure a user that ended
    /// up in the inactive OU is moved back to the active OU. If that move fails, the entry is
    /// disposed and <c>null</c> is returned.
    /// </summary>
    private DirectoryEntry? FindAndEnsureActive(string ldapFilter)
    {
        using var activeSearch = new DirectorySearcher(_activeEntry) { Filter = ldapFilter };
        activeSearch.PropertiesToLoad.Add("distinguishedName");
        var activeResult = activeSearch.FindOne();
        if (activeResult is not null)
        {
            var entryDn = GetDistinguishedName(activeResult);
            var entry = activeResult.GetDirectoryEntry();
            // The active search can return objects below the inactive OU when that OU is nested
            // inside the active one; such hits are moved back rather than returned in place.
            if (_inactiveOuDn is null || entryDn is null || !IsUnderOu(entryDn, _inactiveOuDn))
            {
                return entry;
            }

            // Only reachable when the inactive OU was resolved at startup, so _inactiveOuDn
            // being non-null guarantees the inactive entry exists.
            if (TryMoveEntryToActiveOu(entry, entryDn!))
            {
                return entry;
            }

            entry.Dispose();
            return null;
        }

        if (_inactiveEntry is null)
        {
            return null;
        }

        using var inactiveSearch = new DirectorySearcher(_inactiveEntry) { Filter = ldapFilter };
        inactiveSearch.PropertiesToLoad.Add("distinguishedName");
        var inactiveResult = inactiveSearch.FindOne();
        if (inactiveResult is null)
        {
            return null;
        }

        var misplacedEntry = inactiveResult.GetDirectoryEntry();
        if (TryMoveEntryToActiveOu(misplacedEntry, GetDistinguishedName(inactiveResult)))
        {
            return misplacedEntry;
        }

        misplacedEntry.Dispose();
        return null;
    }

    private bool TryMoveEntryToActiveOu(DirectoryEntry entry, string? currentDn)
    {
        try
        {
            entry.MoveTo(_activeEntry);
            entry.CommitChanges();
            _logger.LogInformation(
                "Moved AD object '{Dn}' back to the active OU.",
                currentDn);
            return true;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "Could not move AD object '{Dn}' back to the active OU. Another object may already occupy its name there.",
                currentDn);
            return false;
        }
    }

    private static string? GetDistinguishedName(SearchResult result)
    {
        if (!result.Properties.Contains("distinguishedName"))
        {
            return null;
        }

        return result.Properties["distinguishedName"][0]?.ToString();
    }

    private static bool IsUnderOu(string objectDn, string ouDn)
    {
        // The leading comma makes this a true suffix match on whole RDNs, so "OU=Inactive2,..." is
        // not taken as lying under "OU=Inactive,...".
        return objectDn.EndsWith("," + ouDn, StringComparison.OrdinalIgnoreCase);
    }

    private void TryRenameCn(DirectoryEntry user, string email)
    {
        var currentCn = user.Properties["cn"].Value?.ToString();
        if (string.Equals(currentCn, email, StringComparison.OrdinalIgnoreCase))
        {
            return; // already matches: nothing to do
        }

        var rdn = $"CN={DistinguishedNameEscaper.Escape(email)}";
        try
        {
            user.Rename(rdn);
            user.CommitChanges();
            _logger.LogInformation("Renamed AD object to '{Rdn}'.", rdn);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not rename AD object to '{Rdn}'. Leaving the existing CN in place.", rdn);
        }
    }

    private void UpdateUser(DirectoryEntry user, AccountUserFieldDto account, bool isNewUser = false)
    {
        var hasPassword = !string.IsNullOrEmpty(account.Password);

        SetSamAccountName(user, account.Email, isNewUser);
        user.Properties["userPrincipalName"].Value = account.Email;
        user.Properties["displayName"].Value = account.Name;

        // Populated from the API user fields; a missing field simply leaves the attribute untouched.
        var firstName = account.GetUserFieldValue("firstname");
        var lastName = account.GetUserFieldValue("lastname");
        if (!string.IsNullOrWhiteSpace(firstName))
        {
            user.Properties["givenName"].Value = firstName;
        }
        if (!string.IsNullOrWhiteSpace(lastName))
        {
            user.Properties["sn"].Value = lastName;
        }

        user.Properties["mail"].Value = account.Email;

        // New accounts are explicitly created as normal, enabled accounts.
        if (isNewUser)
        {
            user.Properties["userAccountControl"].Value = NormalAccountFlag;
        }

        // When committing a new user fails for any reason other than the object already existing,
        // retry with the password supplied as unicodePwd.
        try
        {
            user.CommitChanges();
        }
        catch (Exception ex)
        {
            // A duplicate-object failure is rethrown rather than retried, so a create that
            // collides with an existing CN surfaces to the caller instead of being masked by the
            // password retry.
            var commitFailed = ex is DirectoryServicesCOMException
                { ExtendedError: UserExistsExtendedError or NameExistsExtendedError };
            if (isNewUser && !commitFailed && hasPassword)
            {
                _logger.LogDebug(ex, "AD Exception thrown when creating user. Try assigning unicodePwd");
                // unicodePwd must be the password wrapped in double quotes and encoded as
                // UTF-16LE; for "abc" the value is the 10 bytes of "\"abc\"" in little-endian
                // Unicode.
                user.Properties["unicodePwd"].Value = Encoding.Unicode.GetBytes($"\"{account.Password}\"");
                user.CommitChanges();
            }
            else
            {
                throw;
            }
        }

        // Password change over LDAPS, or Kerberos/Negotiate integrity-protected LDAP: a Simple bind to DC port 389 gets ERROR_INSUFFICIENT_ACCESS_RIGHTS (0x5)
        if (hasPassword)
        {
            // Must run before Invoke("SetPassword"): the password call needs the session switched
            // for password changes, and the order of these three steps is required.
            ActiveDirectoryEntryHelper.UseSessionForPasswordChanges(user, _connectionSettings);
            user.Invoke("SetPassword", account.Password!);
            user.CommitChanges();
        }

        EnsureEnabled(user, account.Email);
    }

    /// <summary>
    /// Clears the disabled flag of an account that is still in scope for this configuration.
    /// </summary>
    private void EnsureEnabled(DirectoryEntry user, string email)
    {
        // The cache is refreshed first because earlier commits in UpdateUser may have changed
        // userAccountControl on the server while the local property cache is stale.
        user.RefreshCache(new[] { "userAccountControl" });
        // A missing userAccountControl is treated as a normal enabled account (0x200), so the
        // disabled bit test below sees 0 and returns early.
        var userAccountControl = (int)(user.Properties["userAccountControl"].Value ?? NormalAccountFlag);
        if ((userAccountControl & AccountDisabledFlag) == 0)
        {
            return;
        }

        // Only bit 0x2 is cleared; all other flags are kept. For example 0x202 becomes 0x200.
        user.Properties["userAccountControl"].Value = userAccountControl & ~AccountDisabledFlag;
        user.CommitChanges();
        _logger.LogInformation(
            "Enabled AD account for email: {Email}. It was disabled and is in scope for this configuration, so the disabled flag was cleared.",
            email);
    }

    /// <summary>
    /// Derives the pre-Windows 2000 logon name from the account email.
    /// </summary>
    private static string GetSamAccountName(string email)
    {
        // The directory limits user logon names to 20 characters.
        var localPart = email.Split('@')[0];
        return localPart.Length > 20 ? localPart[..20] : localPart;
    }

    /// <summary>
    /// Sets samAccountName. New users get it directly; an existing user's samAccountName is only
    /// changed when no other directory object already holds the desired value.
    /// </summary>
    private void SetSamAccountName(DirectoryEntry user, string email, bool isNewUser)
    {
        var desired = GetSamAccountName(email);

        if (isNewUser)
        {
            user.Properties["samaccountname"].Value = desired;
            return;
        }

        var current = user.Properties["samaccountname"].Value?.ToString();
        if (string.Equals(current, desired, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var userDn = user.Properties["distinguishedName"].Value?.ToString();
        var conflictingDn = FindConflictingSamAccountDn(desired, userDn);
        if (conflictingDn is not null)
        {
            _logger.LogWarning(
                "Not changing the samAccountName of '{UserDn}' to '{SamAccountName}' because it is already used by '{ConflictingDn}'. Keeping the existing samAccountName.",
                userDn,
                desired,
                conflictingDn);
            return;
        }

        user.Properties["samaccountname"].Value = desired;
    }

    /// <summary>
    /// Searches the whole domain for another directory object already holding the same
    /// samAccountName. <paramref name="excludeDn"/> (the user being renamed) is not a conflict.
    /// </summary>
    private string? FindConflictingSamAccountDn(string samAccountName, string? excludeDn)
    {
        using var searcher = new DirectorySearcher(_domainEntry)
        {
            Filter = $"(sAMAccountName={LdapFilterEscaper.Escape(samAccountName)})"
        };
        searcher.PropertiesToLoad.Add("distinguishedName");

        using var results = searcher.FindAll();
        foreach (SearchResult result in results)
        {
            var dn = GetDistinguishedName(result);
            if (dn is null)
            {
                continue;
            }

            // Returns the first other holder; the excluded DN itself is skipped, so an object
            // matched only by its own DN yields null.
            if (excludeDn is null || !string.Equals(dn, excludeDn, StringComparison.OrdinalIgnoreCase))
            {
                return dn;
            }
        }

        return null;
    }

    private SearchResult? FindUserInActiveOrInactiveOu(string email, params string[] propertiesToLoad)
    {
        // Active is searched before inactive, so when both OUs hold the same mail the active
        // object is the one returned.
        foreach (var entry in new[] { _activeEntry, _inactiveEntry })
        {
            if (entry is null)
            {
                continue;
            }

            using var searcher = new DirectorySearcher(entry)
            {
                Filter = $"(mail={LdapFilterEscaper.Escape(email)})"
            };
            searcher.PropertiesToLoad.AddRange(propertiesToLoad);
            var result = searcher.FindOne();
            if (result is not null)
            {
                return result;
            }
        }

        return null;
    }

    public bool DisableUser(string email)
    {
        var disableResult = FindUserInActiveOrInactiveOu(email);
        if (disableResult is null)
        {
            _logger.LogWarning("User with email '{Email}' not found.", email);
            return false;
        }

        using var user = disableResult.GetDirectoryEntry();
        var userAccountControl = (int)(user.Properties["userAccountControl"].Value ?? NormalAccountFlag);
        // The disabled bit is ORed in, so disabling an already disabled account writes the same
        // value again. For example 0x200 becomes 0x202.
        user.Properties["userAccountControl"].Value = userAccountControl | AccountDisabledFlag;

        user.CommitChanges();
        _logger.LogInformation("User with email '{Email}' disabled successfully.", email);
        return true;
    }

    public bool MoveUserToInactiveOu(string email)
    {
        if (_inactiveEntry is null)
        {
            // Inactive OU is expected in this workflow. This is a configuration problem, not
            // a per-run condition: warn once per service lifetime instead of on every move.
            if (!_warnedMissingInactiveOu)
            {
                _warnedMissingInactiveOu = true;
                _logger.LogWarning(
                    "Inactive OU entry is missing in configuration: {ConfigId}, but moving users to the inactive OU is enabled. No user can be moved.",
                    _configId);
            }
            return false;
        }

        using var searcher = new DirectorySearcher(_activeEntry)
        {
            Filter = $"(mail={LdapFilterEscaper.Escape(email)})"
        };
        var result = searcher.FindOne();
        if (result is null)
        {
            _logger.LogWarning("User with email '{Email}' not found.", email);
            return false;
        }

        using var user = result.GetDirectoryEntry();
        user.MoveTo(_inactiveEntry);
        user.CommitChanges();
        _logger.LogInformation("User with email '{Email}' moved to inactive OU successfully.", email);
        return true;
    }

    /// <summary>
    /// Reconciles AD group membership so the user belongs exactly to the security groups mapped to
    /// the given <paramref name="rank"/> and nothing more.
    /// <para>
    /// Reconciliation covers the current mappings plus the groups this user was previously assigned
    /// (<paramref name="previouslyAssignedGroups"/>, tracked by the caller). The second part handles
    /// mapping changes in the configuration: removing or editing a mapping also revokes the groups
    /// that older assignments put the user in, even though that group is no longer among the current
    /// mappings.
    /// </para>
    /// </summary>
    /// <param name="email">The user's email, used to locate the AD account.</param>
    /// <param name="rank">The user's current rank, or <c>null</c> when the API no longer provides one.</param>
    /// <param name="previouslyAssignedGroups">Security groups this user was assigned in a previous pass.</param>
    /// <returns>The security groups this user is now assigned to, to be tracked for the next pass.</returns>
    public string[] EnsureRankSecurityGroupMembership(string email, string? rank, string[] previouslyAssignedGroups)
    {
        // With no mappings and nothing tracked, there is no group to reconcile and the empty
        // tracking list is returned without any directory search.
        if (_rankSecurityGroupMappings.Length == 0 && previouslyAssignedGroups.Length == 0)
        {
            return [];
        }

        using var searcher = new DirectorySearcher(_activeEntry)
        {
            Filter = $"(mail={LdapFilterEscaper.Escape(email)})"
        };
        searcher.PropertiesToLoad.Add("distinguishedName");
        searcher.PropertiesToLoad.Add("memberOf");
        var result = searcher.FindOne();
        if (result is null)
        {
            _logger.LogWarning("User with email '{Email}' not found in active OU. Skip security group membership update.", email);
            // Keep tracking as-is: the user may be in the inactive OU (cleanup run) or
            // temporarily missing; the tracked groups are only consumed via the active OU.
            return previouslyAssignedGroups;
        }

        var userDn = result.Properties["distinguishedName"][0].ToString()!;

        var currentMemberOf = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (result.Properties.Contains("memberOf"))
        {
            foreach (var member in result.Properties["memberOf"])
            {
                var memberDn = member?.ToString();
                if (!string.IsNullOrEmpty(memberDn))
                {
                    currentMemberOf.Add(memberDn);
                }
            }
        }

        // Every group the user should end up in for their current rank (a rank may map to several groups).
        var desiredGroupCns = _rankSecurityGroupMappings
            .Where(mapping => string.Equals(mapping.Rank, rank, StringComparison.OrdinalIgnoreCase))
            .Select(mapping => mapping.SecurityGroupCn)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Everything that must be in sync: the current mappings plus anything granted previously, so a
        // mapping update or a rank change off a group also removes the user from the stale group.
        var managedGroupCns = _rankSecurityGroupMappings
            .Select(mapping => mapping.SecurityGroupCn)
            .Union(previouslyAssignedGroups, StringComparer.OrdinalIgnoreCase)
            .Except(desiredGroupCns, StringComparer.OrdinalIgnoreCase);

        // Resolve DNs from a domain-wide cache (see ResolveGroupDn) rather than re-searching the
        // referral subtree for every group on every run.
        foreach (var groupCn in managedGroupCns)
        {
            var groupDn = ResolveGroupDn(groupCn);
            // A group that cannot be resolved is skipped in both loops; it stays cached as missing
            // until restart, so nothing is added or removed for it.
            if (groupDn is not null && currentMemberOf.Contains(groupDn))
            {
                RemoveUserFromSecurityGroup(userDn, groupCn);
            }
        }

        foreach (var groupCn in desiredGroupCns)
        {
            var groupDn = ResolveGroupDn(groupCn);
            if (groupDn is not null && !currentMemberOf.Contains(groupDn))
            {
                AddUserToSecurityGroup(userDn, groupCn);
            }
        }

        // Returned even when some desired groups were missing or the add was skipped, so the
        // caller tracks what the rank maps to, not what was confirmed.
        return desiredGroupCns.ToArray();
    }

    /// <summary>
    /// Removes the user from every managed rank security group, including groups left over from
    /// earlier passes. The user is looked up in the active and the inactive OU.
    /// </summary>
    /// <param name="email">The user's email, used to locate the AD account.</param>
    /// <param name="previouslyAssignedGroups">Security groups this user was assigned in a previous pass.</param>
    /// <returns><c>true</c> when the user was found and reconciled; otherwise <c>false</c>.</returns>
    public bool RemoveUserFromAllRankSecurityGroups(string email, string[] previouslyAssignedGroups)
    {
        if (_rankSecurityGroupMappings.Length == 0 && previouslyAssignedGroups.Length == 0)
        {
            // True here means there was nothing to reconcile, not that the user was found.
            return true;
        }

        // Locate the account in the active or inactive OU: terminated accounts may have been moved
        // to the inactive OU before group cleanup runs.
        var result = FindUserInActiveOrInactiveOu(
            email,
            "distinguishedName",
            "memberOf");
        if (result is null)
        {
            _logger.LogWarning("User with email '{Email}' not found. Skip security group removal.", email);
            return false;
        }

        var userDn = result.Properties["distinguishedName"][0].ToString()!;

        var currentMemberOf = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (result.Properties.Contains("memberOf"))
        {
            foreach (var member in result.Properties["memberOf"])
            {
                var memberDn = member?.ToString();
                if (!string.IsNullOrEmpty(memberDn))
                {
                    currentMemberOf.Add(memberDn);
                }
            }
        }

        // Removal set = possibly missed current mappings ∪ previously assigned groups.
        var managedGroupCns = previouslyAssignedGroups
            .Union(_rankSecurityGroupMappings.Select(mapping => mapping.SecurityGroupCn), StringComparer.OrdinalIgnoreCase);

        foreach (var groupCn in managedGroupCns)
        {
            var groupDn = ResolveGroupDn(groupCn);
            if (groupDn is not null && currentMemberOf.Contains(groupDn))
            {
                RemoveUserFromSecurityGroup(userDn, groupCn);
            }
        }

        return true;
    }

    /// <summary>
    /// Maps a group CN to its distinguished name, resolved ONCE per service lifetime from the domain
    /// root and cached. A group renamed or deleted in AD is re-resolved after a service restart;
    /// a group that was not found stays cached as missing until then.
    /// </summary>
    private string? ResolveGroupDn(string groupCn)
    {
        if (_groupCnToDnCache.TryGetValue(groupCn, out var cached))
        {
            return cached;
        }

        using var searcher = new DirectorySearcher(_domainEntry)
        {
            Filter = $"(&(objectClass=group)(cn={LdapFilterEscaper.Escape(groupCn)}))"
        };
        searcher.PropertiesToLoad.Add("distinguishedName");
        var groupResult = searcher.FindOne();

        // The == true comparison handles a null result and a missing attribute in one test, both
        // giving a null DN.
        var groupDn = groupResult?.Properties.Contains("distinguishedName") == true
            ? groupResult.Properties["distinguishedName"][0]?.ToString()
            : null;

        if (groupDn is null)
        {
            WarnGroupMissingOnce(groupCn);
        }

        // Missing groups are cached as null too, so a missing group is searched for only once per
        // instance.
        _groupCnToDnCache[groupCn] = groupDn;
        return groupDn;
    }

    private void WarnGroupMissingOnce(string groupCn)
    {
        // HashSet.Add returns false for a CN already warned about, which keeps this warning to one
        // per group per instance.
        if (_warnedMissingGroups.Add(groupCn))
        {
            _logger.LogWarning(
                "Security group with CN '{GroupCn}' not found in domain for ConfigId: {ConfigId}.",
                groupCn,
                _configId);
        }
    }

    /// <summary>
    /// Searches the whole tree (from the domain root, not the narrow OU entries) and binds the
    /// group explicitly, so groups in the base DN, the OU, or any (sub)domain are found.
    /// </summary>
    private DirectoryEntry? FindGroupByCn(string groupCn)
    {
        using var searcher = new DirectorySearcher(_domainEntry)
        {
            Filter = $"(&(objectClass=group)(cn={LdapFilterEscaper.Escape(groupCn)}))"
        };

        var result = searcher.FindOne();
        if (result is null)
        {
            WarnGroupMissingOnce(groupCn);
            return null;
        }

        return result.GetDirectoryEntry();
    }

    private void AddUserToSecurityGroup(string userDn, string groupCn)
    {
        using var group = FindGroupByCn(groupCn);
        if (group is null)
        {
            return;
        }

        // ERROR_MEMBER_NOT_IN_ALIAS (0x561) and ERROR_MEMBER_IN_ALIAS (0x562) are reported through
        // DirectoryServicesCOMException.ExtendedError.
        try
        {
            group.Properties["member"].Add(userDn);
            group.CommitChanges();
            _logger.LogInformation("Added user '{UserDn}' to security group '{GroupCn}'.", userDn, groupCn);
        }
        catch (DirectoryServicesCOMException exception) when (exception.ExtendedError is 0x561 or 0x562)
        {
            _logger.LogDebug("User '{UserDn}' is already a member of security group '{GroupCn}'.", userDn, groupCn);
        }
    }

    private void RemoveUserFromSecurityGroup(string userDn, string groupCn)
    {
        using var group = FindGroupByCn(groupCn);
        if (group is null)
        {
            return;
        }

        // Symmetric with AddUserToSecurityGroup: membership errors (0x561, 0x562) are reported
        // through DirectoryServicesCOMException.ExtendedError.
        try
        {
            group.Properties["member"].Remove(userDn);
            group.CommitChanges();
            _logger.LogInformation("Removed user '{UserDn}' from security group '{GroupCn}'.", userDn, groupCn);
        }
        catch (DirectoryServicesCOMException exception) when (exception.ExtendedError is 0x561 or 0x562)
        {
            _logger.LogDebug("User '{UserDn}' is not a member of security group '{GroupCn}'. Nothing to remove.", userDn, groupCn);
        }
    }

    public void Dispose()
    {
        DisposeEntries();
    }

    private void DisposeEntries()
    {
        _activeEntry.Dispose();
        _inactiveEntry?.Dispose();
        _domainEntry.Dispose();
    }
}
