/*
 * The local copy of AD provisioning configurations is mirrored from the remote configuration
 * service. Configurations without an AD provisioning section are ignored. Each remaining one is
 * inserted or has its fields overwritten by Id and is saved at once, and then every stored
 * configuration whose Id was not fetched is deleted. AdProvisionJob reads the table this job
 * fills. Errors are logged and rethrown so that the failure reaches Quartz.
 */
using BranoLin.Client.Common.Services;
using BranoLin.Client.Worker.Service.Db;
using BranoLin.Client.Worker.Service.Db.Entities;
using BranoLin.Client.Worker.Service.Domain;
using Microsoft.EntityFrameworkCore;
using Quartz;

namespace BranoLin.Client.Worker.Service.Jobs;

[DisallowConcurrentExecution]
[PersistJobDataAfterExecution]
public class GetConfigJob : IJob
{
    private readonly IConfigurationService _configurationService;
    private readonly ILogger<GetConfigJob> logger;
    private readonly BranoLinProvisioningContext branoLinProvisioningContext;
    public GetConfigJob(IConfigurationService _configurationService, ILogger<GetConfigJob> _logger, BranoLinProvisioningContext _branoLinProvisioningContext)
    {
        this._configurationService = _configurationService;
        logger = _logger;
        branoLinProvisioningContext = _branoLinProvisioningContext;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        try
        {
            logger.LogInformation("Getting configurations");

            // Only configurations that carry an AD provisioning section are kept, and those alone
            // count as present for the deletion step below.
            var configs =
                (await _configurationService.GetConfiguration(context.CancellationToken))
                .Where(x => x.AdProvisioningConfiguration is not null);


            // This set of fetched ids decides which stored configurations survive the deletion
            // step.
            var configIds = configs.Select(cfg => cfg.Id).ToHashSet() ?? new HashSet<Guid>();

            if (!configs.Any())
            {
                logger.LogInformation("No configurations available");
            }
            else
            {
                // Log available configurations for debugging
                logger.LogInformation("Retrieved {ConfigurationCount} configurations with name(s): {ConfigurationNames}",
                    configs.Count(),
                    string.Join(", ", configs.Select(cfg => cfg.AdProvisioningConfiguration.AdProvisioningDto.Name)));

                foreach (var cfg in configs)
                {
                    // Matching is by Id only, and the stored entity reuses the remote Id.
                    var existingConfig = await branoLinProvisioningContext.AdProvisioningConfigurations.FirstOrDefaultAsync(c => c.Id == cfg.Id, context.CancellationToken);

                    var adConfig = cfg.AdProvisioningConfiguration;

                    if (existingConfig is not null)
                    {
                        // Every field is replaced from the remote DTO, so any local edits are
                        // overwritten on each run.
                        existingConfig.Name = adConfig.AdProvisioningDto.Name;
                        existingConfig.AccountGroupIds = adConfig.AdProvisioningDto.AccountGroupIds;
                        existingConfig.OuSettings = adConfig.AdProvisioningDto.OuSettingsDto;
                        existingConfig.ConnectionSettings = adConfig.AdProvisioningDto.ConnectionSettingsDto;
                        existingConfig.RankSecurityGroupMappings = adConfig.AdProvisioningDto.RankSecurityGroupMappings;
                        logger.LogInformation("Updated configuration: {ConfigName}", adConfig.AdProvisioningDto.Name);
                        
                    }
                    else
                    {
                        // A configuration not yet stored is inserted under the remote Id, so the
                        // next run finds it and updates it instead of adding it again.
                        await branoLinProvisioningContext.AdProvisioningConfigurations.AddAsync(new AdProvisioningConfigurationEntity
                        {
                            Id = cfg.Id,
                            Name = adConfig.AdProvisioningDto.Name,
                            AccountGroupIds = adConfig.AdProvisioningDto.AccountGroupIds,
                            OuSettings = adConfig.AdProvisioningDto.OuSettingsDto,
                            ConnectionSettings = adConfig.AdProvisioningDto.ConnectionSettingsDto,
                            RankSecurityGroupMappings = adConfig.AdProvisioningDto.RankSecurityGroupMappings,
                        }, context.CancellationToken);
                        logger.LogInformation("Added new configuration: {ConfigName}", adConfig.AdProvisioningDto.Name);
                    }
                    // Saving inside the loop persists the configurations already processed even if
                    // a later one fails.
                    await branoLinProvisioningContext.SaveChangesAsync();

                }
            }

            // Sync deleted configurations - delete configs that exist in DB but not in the fetched list
            var dbConfigs = branoLinProvisioningContext.Set<AdProvisioningConfigurationEntity>();
            // If the fetch returned no AD configurations, configIds is empty and every stored
            // configuration is deleted.
            var configsToDelete = await dbConfigs.Where(dbConfig => !configIds.Contains(dbConfig.Id)).ToListAsync(context.CancellationToken);

            if (configsToDelete.Count != 0)
            {
                branoLinProvisioningContext.RemoveRange(configsToDelete);
                await branoLinProvisioningContext.SaveChangesAsync(context.CancellationToken);
                logger.LogInformation("Deleted configurations: {ConfigNames}", string.Join(", ", configsToDelete.Select(c => c.Name)));
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "An error occurred while executing GetConfigJob");
            // Rethrowing lets the job listener see the failure and schedule a retry.
            throw;
        }
    }
}
