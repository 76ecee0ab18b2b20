/*
 * Withdraws directory access, per provisioning configuration, for accounts that left the
 * configuration's groups or were disabled or deleted upstream. Execute loads the configurations,
 * fetches the account list and the removed-account ids once, and passes them to
 * ProcessDeprovisioningForConfigurationAsync for each configuration, catching failures so the
 * remaining configurations still run. Per configuration it may disable departed users, disables
 * removed users, and, when an inactive OU is set up, deletes expired users from it and moves
 * departed users into it. Local records are stamped only after the directory calls succeed, so any
 * failed step is picked up again on the next run.
 */
using Access.Client.Shared;
using BranoLin.Client.Worker.Service.Db;
using BranoLin.Client.Worker.Service.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Quartz;
using Serilog.Context;
using BranoLin.Client.Worker.Service.Services;


namespace BranoLin.Client.Worker.Service.Jobs
{

	/// <summary>
	/// Quartz does not start a second execution of this job while one is running, so two runs never
	/// act on the same local records at once.
	/// </summary>
	[DisallowConcurrentExecution]
	[PersistJobDataAfterExecution]
	public class AdDeprovisionJob : IJob
	{
		private readonly Account.AccountClient accountClient;
		/// <summary>
		/// One context serves every configuration in a run, so changes tracked by one configuration
		/// are saved by the next SaveChangesAsync unless they are cleared.
		/// </summary>
		private readonly BranoLinProvisioningContext dbContext;
		private readonly ILogger<AdDeprovisionJob> logger;

		public AdDeprovisionJob(Account.AccountClient _accountClient, BranoLinProvisioningContext _context, ILogger<AdDeprovisionJob> _logger)
		{
			accountClient = _accountClient;
			dbContext = _context;
			logger = _logger;
		}

		public async Task Execute(IJobExecutionContext context)
		{
			using (LogContext.PushProperty("Job", "AdDeprovisioning"))
			{
				// With no configurations the job returns before calling the account service at
				// all.
				var configs = await dbContext.AdProvisioningConfigurations.ToListAsync();
				if (configs.Count == 0)
				{
					logger.LogInformation("No configurations available. Skip AD deprovisioning");
					return;
				}

				// Both lookups are shared by all configurations; a failure here is not caught and
				// ends the run, while a failed removed-id lookup yields an empty set instead.
				var allAccounts = await accountClient.ListAccountsAsync(new ListAccountsRequest());
				var removedCsIds = await GetDisabledOrDeletedCsIdsAsync();

				foreach (var config in configs)
				{
					try
					{
						await ProcessDeprovisioningForConfigurationAsync(config, allAccounts.AccountDtos, removedCsIds);
					}
					catch (Exception ex)
					{
						// Drops entity changes the failed configuration stamped but did not save,
						// so a later configuration's SaveChangesAsync does not write them.
						dbContext.ChangeTracker.Clear();
						logger.LogError(ex, "AD deprovisioning failed for ConfigId: {ConfigId}. Continuing with remaining configurations.", config.Id);
					}
				}
			}
		}

		private async Task ProcessDeprovisioningForConfigurationAsync(AdProvisioningConfigurationEntity config, IEnumerable<AccountDto> allAccounts, HashSet<long> removedCsIds)
		{
			logger.LogInformation("Starting AD Deprovisioning for ConfigId: {ConfigId}.", config.Id);

			using var adService = new ActiveDirectoryService(config, logger);
			// An account with GroupIds {3, 7} under a configuration with AccountGroupIds {7, 9}
			// shares group 7 and stays; local records whose CsId is not in this array count as
			// departed.
			var configAccounts = allAccounts.Where(a => a.GroupIds.Intersect(config.AccountGroupIds).Any()).ToArray();
			// Emails are lowercased here; the later lookups either use case-insensitive sets or
			// lowercase the record's email before comparing.
			var activeAdUsers = adService.ListUsers().Select(x => x.ToLower()).ToList();

			// A move flag with an empty path is treated as off, which also turns off retention
			// deletion below.
			var moveToInactiveOuEnabled = config.OuSettings.MoveToInactiveOuEnabled && !string.IsNullOrEmpty(config.OuSettings.InactiveOuPath);

			if (config.OuSettings.DisableDeprovisionedUsers)
			{
				await HandleSetDisabledStatusForAccountsAsync(config, adService, configAccounts, activeAdUsers);
			}
			else if (moveToInactiveOuEnabled)
			{
				logger.LogInformation("DisableDeprovisionedUsers is off. Skip disabling signed-off users for ConfigId: {ConfigId}.", config.Id);
			}
			else
			{
				logger.LogWarning("Both DisableDeprovisionedUsers and MoveToInactiveOuEnabled are off for ConfigId: {ConfigId}. Signed-off accounts will keep their access unchanged; only accounts disabled or deleted in Garrato lose it.", config.Id);
			}

			// Taken after the disable step, and combined with the first listing so removed
			// accounts are matched in either listing.
			var inactiveAdUsers = adService.ListUsers(true).Select(x => x.ToLower()).ToList();

			// This runs whatever the OU settings are, so accounts disabled or deleted in Garrato
			// always lose access.
			await HandleDisableRemovedAccountsAsync(config, adService, removedCsIds, activeAdUsers, inactiveAdUsers);

			// Retention deletion depends on this check too, so DeleteFromInactiveOuEnabled has no
			// effect without a usable inactive OU.
			if (!moveToInactiveOuEnabled)
			{
				logger.LogInformation("MoveToInactiveOuEnabled is disabled. Skip Inactive OU handling for ConfigId: {ConfigId}.", config.Id);
				return;
			}

			// Deletion runs before moves; users moved in this run get a fresh timestamp and only
			// become eligible once the retention period has passed in a later run.
			if (config.OuSettings.DeleteFromInactiveOuEnabled)
			{
				await HandleInactiveOuEntryUserRetentionAsync(config, adService, configAccounts, inactiveAdUsers);
			}

			// Uses the listing taken before any disabling, so users disabled earlier in this run
			// are still candidates for the move.
			await HandleMoveAccountsToInactiveOuEntryAsync(config, adService, configAccounts, activeAdUsers);
		}

		private async Task HandleSetDisabledStatusForAccountsAsync(
			AdProvisioningConfigurationEntity config,
			ActiveDirectoryService adService,
			AccountDto[] configAccounts,
			List<string> activeAdUsers)
		{
			var configCsIds = configAccounts.Select(x => x.AccountId).ToHashSet();
			var activeAdUserEmails = new HashSet<string>(activeAdUsers, StringComparer.OrdinalIgnoreCase);

			var accounts = await dbContext.AccountToBeProvisionedEntities.Where(x => x.ConfigurationId == config.Id).ToListAsync();
			// A record is disabled only if it is not yet stamped as deprovisioned or moved, its
			// CsId left the configuration, and its email still appears among the active users.
			var toDisable = accounts.Where(x =>
				x.DeprovisionedAt is null &&
				x.MovedToInactiveDirectoryEntryAt is null &&
				!configCsIds.Contains(x.CsId) &&
				activeAdUserEmails.Contains(x.Email)).ToList();

			await DisableAccountsAsync(config, adService, toDisable, "departed");
		}

		private async Task HandleDisableRemovedAccountsAsync(
			AdProvisioningConfigurationEntity config,
			ActiveDirectoryService adService,
			HashSet<long> removedCsIds,
			List<string> activeAdUsers,
			List<string> inactiveAdUsers)
		{
			// An empty set, including the one returned after a failed lookup, skips the database
			// query.
			if (removedCsIds.Count == 0)
				return;

			var adUserEmails = activeAdUsers.Concat(inactiveAdUsers).ToHashSet(StringComparer.OrdinalIgnoreCase);

			// Already deprovisioned records are filtered in the database; records moved to the
			// inactive OU are not excluded here.
			var accounts = await dbContext.AccountToBeProvisionedEntities.Where(x => x.ConfigurationId == config.Id && x.DeprovisionedAt == null).ToListAsync();
			var toDisable = accounts.Where(x => removedCsIds.Contains(x.CsId) && adUserEmails.Contains(x.Email)).ToList();
			await DisableAccountsAsync(config, adService, toDisable, "disabled or deleted in Garrato");
		}

		private async Task<HashSet<long>> GetDisabledOrDeletedCsIdsAsync()
		{
			try
			{
				var disabledOrDeleted = await accountClient.ListDisabledOrDeletedAccountsAsync(new ListDisabledOrDeletedAccountsRequest());
				return disabledOrDeleted.AccountIds.ToHashSet();
			}
			catch (Exception ex)
			{
				logger.LogWarning(ex, "Could not list the accounts disabled or deleted in Garrato.");
				return new HashSet<long>();
			}
		}

		/// <summary>
		/// Stamps and saves only fully deprovisioned records, in one SaveChangesAsync after the
		/// loop; if that save throws, the exception reaches Execute.
		/// </summary>
		private async Task DisableAccountsAsync(
			AdProvisioningConfigurationEntity config,
			ActiveDirectoryService adService,
			List<AccountToBeProvisionedEntity> toDisable,
			string reason)
		{
			logger.LogInformation("Number of users {Count} marked for disabling ({Reason}) for ConfigId: {ConfigId}.", toDisable.Count, reason, config.Id);
			var successfullyDisabledUsers = 0;
			var hasChanges = false;
			foreach (var entity in toDisable)
			{
				var email = entity.Email;
				try
				{
					var groupsRemoved = false;
					try
					{
						// Caught separately so the disable is still attempted; groupsRemoved then
						// stays false and the record is left unstamped.
						groupsRemoved = adService.RemoveUserFromAllRankSecurityGroups(email, entity.AssignedSecurityGroups);
					}
					catch (Exception ex)
					{
						logger.LogWarning(ex, "Failed to remove security group memberships for user with email: {Email}. Deprovisioning will continue.", email);
					}

					var disabled = adService.DisableUser(email);

					// Only mark the account as deprovisioned once every step
					// succeeded, so that anything that failed is retried on the
					// next cycle.
					if (!disabled || !groupsRemoved)
					{
						logger.LogWarning(
							"Deprovisioning of user with email: {Email} is incomplete (disabled: {Disabled}, security groups removed: {GroupsRemoved}). It will be retried on the next cycle.",
							email,
							disabled,
							groupsRemoved);
						continue;
					}

					// Clearing the stored groups keeps the record matching the memberships just
					// removed.
					entity.AssignedSecurityGroups = Array.Empty<string>();
					entity.DeprovisionedAt = DateTimeOffset.UtcNow;
					hasChanges = true;

					successfullyDisabledUsers++;
				}
				catch (Exception ex)
				{
					logger.LogWarning(ex, "Failed to disable user with email: {Email}", email);
				}
			}

			if (hasChanges)
				await dbContext.SaveChangesAsync();

			logger.LogInformation("{Count} users disabled ({Reason}) for ConfigId: {ConfigId}.", successfullyDisabledUsers, reason, config.Id);
		}

		private async Task HandleInactiveOuEntryUserRetentionAsync(AdProvisioningConfigurationEntity config, ActiveDirectoryService adService, AccountDto[] configAccounts, List<string> inactiveAdUsers)
		{
			// Math.Abs makes a negative setting behave like a positive one: 30 or -30 both give a
			// cutoff 30 days before now.
			var cutoffDate = DateTime.UtcNow.AddDays(-Math.Abs(config.OuSettings.InactiveOuPathRetentionDays));
			var configCsIds = configAccounts.Select(x => x.AccountId).ToHashSet();
			var accounts = await dbContext.AccountToBeProvisionedEntities.Where(x => x.ConfigurationId == config.Id).ToListAsync();
			// A record with no move timestamp compares false against the cutoff, so users never
			// moved are never deleted here.
			var toDelete = accounts.Where(x =>
					!configCsIds.Contains(x.CsId) &&
					x.MovedToInactiveDirectoryEntryAt < cutoffDate &&
					inactiveAdUsers.Contains(x.Email.ToLower()))
				.Select(x => x.Email.ToLower())
				.ToList();

			await DeleteAccountsAsync(config, adService, toDelete, deleteFromInactiveEntry: true);
		}

		/// <summary>
		/// Local records are removed only for emails the directory deletion reported as done; the
		/// rest stay and are tried again next run.
		/// </summary>
		private async Task DeleteAccountsAsync(AdProvisioningConfigurationEntity config, ActiveDirectoryService adService, List<string> toDelete, bool deleteFromInactiveEntry = false)
        {
            var successfullyDeletedUsers = new List<string>();

			logger.LogInformation("Number of users {Count} marked for deletion from AD for ConfigId: {ConfigId}.", toDelete.Count, config.Id);
			foreach (var email in toDelete)
			{
				try
				{
					var deleted = adService.DeleteUser(email, deleteFromInactiveEntry);
					if (deleted)
					{
						successfullyDeletedUsers.Add(email);
					}
				}
				catch (Exception ex)
				{
					logger.LogWarning(ex, "Failed to delete AD user with email: {Email}", email);
				}
			}

			if (successfullyDeletedUsers.Count > 0)
			{
				// Runs as a direct database delete, bypassing the change tracker, so no
				// SaveChangesAsync is needed; both sides of the email match are lowercase.
				await dbContext.AccountToBeProvisionedEntities
					.Where(x => x.ConfigurationId == config.Id && successfullyDeletedUsers.Contains(x.Email.ToLower()))
					.ExecuteDeleteAsync();
			}

			logger.LogInformation("{Count} users deleted for ConfigId: {ConfigId}.", successfullyDeletedUsers.Count, config.Id);
        }

		private async Task HandleMoveAccountsToInactiveOuEntryAsync(AdProvisioningConfigurationEntity config, ActiveDirectoryService adService, AccountDto[] configAccounts, List<string> activeAdUsers)
		{
			var configCsIds = configAccounts.Select(x => x.AccountId).ToHashSet();
			var activeAdUserEmails = new HashSet<string>(activeAdUsers, StringComparer.OrdinalIgnoreCase);

			var accounts = await dbContext.AccountToBeProvisionedEntities.Where(x => x.ConfigurationId == config.Id).ToListAsync();
			// With disabling on, only records already stamped as deprovisioned are moved, so a
			// user whose disable failed stays in place until it succeeds; with disabling off, any
			// departed active user is moved.
			var requireConfirmedDisabled = config.OuSettings.DisableDeprovisionedUsers;
			var toMove = accounts.Where(x =>
				(!requireConfirmedDisabled || x.DeprovisionedAt is not null) &&
				x.MovedToInactiveDirectoryEntryAt is null &&
				!configCsIds.Contains(x.CsId) &&
				activeAdUserEmails.Contains(x.Email)).ToList();

			logger.LogInformation("Number of users {Count} marked for moving to Inactive OU entry for ConfigId: {ConfigId}.", toMove.Count, config.Id);
			var successfullyMovedUsers = 0;
			var hasChanges = false;
			foreach (var entity in toMove)
			{
				var email = entity.Email;
				try
				{
					// The move is skipped when the security groups could not be
					// removed, so that a moved user never keeps its access;
					// both steps are retried on the next cycle.
					try
					{
						// A false result skips the user without a log entry and leaves the record
						// unstamped.
						if (!adService.RemoveUserFromAllRankSecurityGroups(email, entity.AssignedSecurityGroups))
							continue;
					}
					catch (Exception ex)
					{
						logger.LogWarning(ex, "Failed to remove security group memberships for user with email: {Email}. Skipping the move to the Inactive OU; both will be retried next cycle.", email);
						continue;
					}

					// A failed move also leaves the record unstamped, so the group removal and the
					// move are both repeated next cycle.
					var moved = adService.MoveUserToInactiveOu(email);
					if (!moved)
						continue;

					entity.AssignedSecurityGroups = Array.Empty<string>();
					entity.MovedToInactiveDirectoryEntryAt = DateTimeOffset.UtcNow;
					hasChanges = true;

					successfullyMovedUsers++;
				}
				catch (Exception ex)
				{
					logger.LogWarning(ex, "Failed to move to Inactive OU entry for user with email: {Email}", email);
				}
			}

			// One save for the whole batch; users whose steps failed were never stamped and are
			// picked up again next run.
			if (hasChanges)
				await dbContext.SaveChangesAsync();
			logger.LogInformation("{Count} users moved to Inactive OU entry for ConfigId: {ConfigId}.", successfullyMovedUsers, config.Id);
		}

	}
}
