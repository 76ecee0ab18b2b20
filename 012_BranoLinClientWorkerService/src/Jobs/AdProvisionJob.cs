/*
 * One AD provisioning pass runs for every configuration stored in the local database. Account
 * details for the union of all configured groups are fetched once, together with the full platform
 * account list. Each configuration then gets its own ActiveDirectoryService, and each matching
 * account is upserted into AD, has its rank security groups reconciled and is recorded in a
 * per-configuration tracking row. One EF context and its change tracker are shared by all
 * configurations and accounts. The tracker is cleared after any failure so that the next
 * SaveChangesAsync does not carry the failed entity changes forward.
 */
using BranoLin.Client.Worker.Service.Db;
using BranoLin.Client.Worker.Service.Db.Entities;
using BranoLin.Client.Worker.Service.Domain;
using BranoLin.Client.Worker.Service.Services;
using LanvoTec.Services.DigitalPlaformClient;
using LanvoTec.Services.DigitalPlaformClient.Dto;
using Microsoft.EntityFrameworkCore;
using Quartz;
using Serilog.Context;
using System.Collections.Generic;
using System.DirectoryServices;
using CaAccountDetails = Access.Client.Shared.AccountDetails;
using CaAccountClient = Access.Client.Shared.Account.AccountClient;
using CaAccountDto = Access.Client.Shared.AccountDto;

namespace BranoLin.Client.Worker.Service.Jobs;

/// <summary>
/// Quartz will not run this job twice at the same time, and it keeps the JobDataMap between runs,
/// where JobFailureHandler stores the NumTries retry counter.
/// </summary>
[DisallowConcurrentExecution]
[PersistJobDataAfterExecution]
public class AdProvisionJob : IJob
{
    private readonly CaAccountClient _accountClient;
    private readonly ILanvoTecClientService _lanvoTecClientService;
    private readonly BranoLinProvisioningContext _context;

    private readonly ILogger<AdProvisionJob> _logger;

    public AdProvisionJob(CaAccountClient _accountClient, ILanvoTecClientService _lanvoTecClientService, BranoLinProvisioningContext _context, ILogger<AdProvisionJob> _logger)
    {
        this._accountClient = _accountClient;
        this._lanvoTecClientService = _lanvoTecClientService;
        this._context = _context;
        this._logger = _logger;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        using var jobNameProperty = LogContext.PushProperty("Job", "AdProvisioning");

        var configs = await _context.AdProvisioningConfigurations.ToListAsync();

        if (configs.Count == 0)
        {
            _logger.LogInformation("No configurations available. Skip AD provisioning");
            return;
        }

        // One request covers every configuration. For example, configurations with groups {A,B}
        // and {B,C} ask for [A,B,C].
        var groupIds = configs
            .SelectMany(x => x.AccountGroupIds)
            .Distinct()
            .ToArray();

        var request = new Access.Client.Shared.ListAccountDetailsRequest
        {
            GroupIds = { groupIds }
        };

        // Both platform calls run before the per-configuration try block, so an exception here
        // ends Execute and no configuration is processed.
        var listAccountDetailsReply = await _accountClient.ListAccountDetailsAsync(request);

        // All accounts on the platform, used to build the set of email addresses currently in use.
        var listAccountsReply = await _accountClient.ListAccountsAsync(new Access.Client.Shared.ListAccountsRequest());

        // Each configuration has its own try/catch, so one configuration failing still lets the
        // remaining ones run.
        foreach (var config in configs)
        {
            try
            {
                await ProcessProvisioningForConfigurationAsync(config, listAccountDetailsReply.AccountDtos, listAccountsReply.AccountDtos, context.CancellationToken);
                _logger.LogInformation(
                    "Finished AD provisioning for Host: {Host}, DN {DN} and OU {OU}",
                    config.ConnectionSettings.Host,
                    config.ConnectionSettings.Domain,
                    config.OuSettings.OuPath
                );
            }
            catch (Exception e)
            {
                // Clear change tracker to remove any stale/failed changes before processing the next configuration
                _context.ChangeTracker.Clear();
                _logger.LogError(e, "AD provisioning failed for ConfigId: {ConfigId}. Continuing with remaining configurations.", config.Id);
            }
        }
    }

    private async Task ProcessProvisioningForConfigurationAsync(AdProvisioningConfigurationEntity config, IEnumerable<CaAccountDetails> allAccounts, IEnumerable<CaAccountDto> allPlatformAccounts, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting AD Provisioning for ConfigId: {ConfigId}.", config.Id);

        using var adProvisioningService = new ActiveDirectoryService(config, _logger);

        // An account belongs to this configuration if it shares at least one group with it. An
        // account in groups {B} matches a configuration with {A,B}.
        var accountsToBeProvisioned = allAccounts
            .Where(a => a.GroupIds.Intersect(config.AccountGroupIds).Any())
            .ToArray();

        // The comparison ignores case so that it matches the lowercase emails stored in the
        // tracking rows.
        var emailsInUse = allPlatformAccounts
            .Select(a => a.Email)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var account in accountsToBeProvisioned)
        {
            try
            {
                // Skipped accounts get no tracking row and no AD changes.
                if (account.IsStationary || !account.HasHire)
                {
                    _logger.LogDebug("Account with email: {Email} can not be provisioned yet since it does not have a hire", account.Email);
                    continue;
                }

                if (string.IsNullOrWhiteSpace(account.ProvisioningPassword))
                {
                    _logger.LogInformation("Account with email: {Email} can not be provisioned yet since it does not have a provisioning password", account.Email);
                    continue;
                }

                // A decryption failure only skips the password update for this cycle.
                string? accountPassword = null;
                try
                {
                    // If decryption fails, the password stays null and UpsertUser is called
                    // without a new password.
                    accountPassword = await DecryptAccountProvisioningPassword(account.ProvisioningPassword, cancellationToken);
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "Could not decrypt provisioning password for account with email: {Email}. Continuing with attribute and security-group sync; password will not be updated this cycle.", account.Email);
                }

                // Tracking rows are keyed by configuration and account id, so an account that
                // matches two configurations has a separate row for each.
                var accountToBeProvisioned = await _context.AccountToBeProvisionedEntities
                    .FirstOrDefaultAsync(x => x.ConfigurationId == config.Id && x.CsId == account.Id);

                var previouslyKnownEmail = accountToBeProvisioned?.Email;

                // Do not look up the AD object by a previous email that another account on the platform now uses.
                if (previouslyKnownEmail is not null
                    && !string.Equals(previouslyKnownEmail, account.Email, StringComparison.OrdinalIgnoreCase)
                    && emailsInUse.Contains(previouslyKnownEmail))
                {
                    _logger.LogWarning("The previous email of account with email: {Email} is now used by another account. Not using it to look up the existing AD object.", account.Email);
                    previouslyKnownEmail = null;
                }

                // The returned flag records whether AD now has the object. UpdateAccountEntity
                // uses it to decide whether to store the new email.
                var adObjectSynced = adProvisioningService.UpsertUser(new AccountUserFieldDto
                {
                    Id = account.Id,
                    Email = account.Email,
                    Name = account.Name,
                    Rank = account.Rank ?? "",
                    Password = accountPassword,
                    UserFields = account.UserFields.ToDictionary()
                }, previouslyKnownEmail);

                var previouslyAssignedGroups = accountToBeProvisioned?.AssignedSecurityGroups ?? [];

                // Reconcile rank security group membership. On failure the previously assigned groups are kept.
                var assignedSecurityGroups = previouslyAssignedGroups;
                try
                {
                    // The returned list is what gets stored. The previous list is passed in so
                    // that groups from an earlier rank can be reconciled.
                    assignedSecurityGroups = adProvisioningService.EnsureRankSecurityGroupMembership(
                        account.Email,
                        account.Rank,
                        previouslyAssignedGroups);
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "Failed to update security group membership for account with email: {Email}. Account provisioning will continue.", account.Email);
                }

                // A new row always stores the current email, while an existing row only takes it
                // when adObjectSynced is true.
                if (accountToBeProvisioned is null)
                {
                    var accountEntity = GetAccountEntityFromAccountDetails(account, config);
                    accountEntity.AssignedSecurityGroups = assignedSecurityGroups;
                    await _context.AccountToBeProvisionedEntities.AddAsync(accountEntity);
                }
                else
                {
                    UpdateAccountEntity(accountToBeProvisioned, account, config, adObjectSynced);
                    accountToBeProvisioned.AssignedSecurityGroups = assignedSecurityGroups;
                }

                // Changes are saved per account, so a later account failing does not undo accounts
                // already saved.
                await _context.SaveChangesAsync();

                // We don't need to store it anymore
                accountPassword = null;
            }
            catch (Exception e)
            {
                // Clear the change tracker before continuing with the next account
                _context.ChangeTracker.Clear();
                
                // A password policy violation is logged without the exception and with guidance.
                // Any other failure is logged with the exception. In both cases the next account
                // is processed.
                if (ActiveDirectoryService.IsPasswordPolicyViolation(e))
                {
                    _logger.LogWarning(
                        "Cannot set the AD password for account with email: {Email}. It does not meet the domain's password policy (minimum length, complexity or history). Change the account's Garrato password to one that does.",
                        account.Email);
                    continue;
                }

                _logger.LogWarning(e, "Failed to provision account with email: {Email}", account.Email);
            }
        }
    }

    /// <summary>
    /// The encrypted provisioning password is decrypted through the LanvoTec client, and the plain
    /// text is returned.
    /// </summary>
    private async Task<string> DecryptAccountProvisioningPassword(string provisioningPassword, CancellationToken cancellationToken)
    {
        var messageDto = await _lanvoTecClientService.DecryptMessage(new EncryptedMessageDto(provisioningPassword), cancellationToken);
        return messageDto.Message;
    }

    // Keep AD and database in sync
    private static void UpdateAccountEntity(AccountToBeProvisionedEntity accountToBeProvisioned, CaAccountDetails request, AdProvisioningConfigurationEntity config, bool adObjectSynced)
    {
        // The stored email is used to look up the AD object in the next cycle, so only store it once AD has it.
        if (adObjectSynced)
        {
            // The email is lowercased to match how new rows store it.
            accountToBeProvisioned.Email = request.Email.ToLower();
        }

        accountToBeProvisioned.Rank = request.Rank;
        accountToBeProvisioned.Name = request.Name;
        accountToBeProvisioned.HasHire = request.HasHire;
        accountToBeProvisioned.IsStationary = request.IsStationary;
        // The stored value is the provisioning password as received, not the decrypted one.
        accountToBeProvisioned.ProvisioningPassword = request.ProvisioningPassword;
        accountToBeProvisioned.GroupIds = request.GroupIds.ToArray();
        accountToBeProvisioned.UserFields = request.UserFields.ToDictionary();
        accountToBeProvisioned.ConfigurationId = config.Id;
        // Both timestamps are cleared on every update, so an account seen again in this pass loses
        // any earlier inactive or deprovisioned markers.
        accountToBeProvisioned.MovedToInactiveDirectoryEntryAt = null;
        accountToBeProvisioned.DeprovisionedAt = null;
    }

    /// <summary>
    /// A new row leaves MovedToInactiveDirectoryEntryAt and DeprovisionedAt at their defaults, and
    /// its AssignedSecurityGroups is set by the caller.
    /// </summary>
    private static AccountToBeProvisionedEntity GetAccountEntityFromAccountDetails(CaAccountDetails request, AdProvisioningConfigurationEntity config)
    {
        var accountEntity = new AccountToBeProvisionedEntity
        {
            CsId = request.Id,
            Email = request.Email.ToLower(),
            Rank = request.Rank,
            Name = request.Name,
            HasHire = request.HasHire,
            IsStationary = request.IsStationary,
            ProvisioningPassword = request.ProvisioningPassword,
            GroupIds = request.GroupIds.ToArray(),
            UserFields = request.UserFields.ToDictionary(),
            ConfigurationId = config.Id
        };
        return accountEntity;
    }

}
