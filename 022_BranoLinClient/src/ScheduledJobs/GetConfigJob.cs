/*
 * Brings OpenIddict client applications in line with the configurations fetched from the
 * configuration service. Entries without an application configuration are dropped. Each remaining
 * entry becomes an application descriptor that is either inserted under the configuration's id or
 * written over the stored application with that id, and all such records are flagged as
 * user-created. Afterwards, each user-created application whose id was not fetched is deleted
 * along with its user activity rows. Any exception is logged and rethrown, so one bad
 * configuration stops the whole run, including the deletion step.
 */
using DotNext.Collections.Generic;
using BranoLin.Client.Common.Services;
using BranoLin.Client.Data;
using Microsoft.EntityFrameworkCore;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using Quartz;

namespace BranoLin.Client.ScheduledJobs;

public class GetConfigJob : IJob
{
    private readonly IConfigurationService configurationService;
    private readonly ILogger<GetConfigJob> logger;
    private readonly OpenIddictApplicationManager<AccessApplication> openIddictApplicationManager;
    private readonly ApplicationDbContext applicationDbContext;

    public GetConfigJob(IConfigurationService _configurationService, ILogger<GetConfigJob> _logger, OpenIddictApplicationManager<AccessApplication> _openIddictApplicationManager, ApplicationDbContext _applicationDbContext)
    {
        configurationService = _configurationService;
        logger = _logger;
        openIddictApplicationManager = _openIddictApplicationManager;
        applicationDbContext = _applicationDbContext;
    }

    public async ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken)
    {
        try
        {
            logger.LogInformation("Getting configurations");

            var configUpdates = await configurationService.GetConfiguration(cancellationToken);
            var configInfo =
                configUpdates.Where(x => x.ApplicationConfiguration is not null);
            // These ids decide which user-created applications survive the deletion step. If
            // nothing usable is fetched the set is empty, so every user-created application is
            // deleted.
            var configIds = configInfo.Select(cfg => cfg.Id)?.ToHashSet() ?? [];

            if (!configInfo.Any())
            {
                logger.LogInformation("No configurations available");
            }
            else
            {
                logger.LogInformation("Retrieved {ConfigurationCount} configurations with name(s): {ConfigurationNames}",
                    configInfo.Count(),
                    string.Join(", ", configInfo.Select(cfg => cfg.ApplicationConfiguration.AppIntegrationBasicInfoDto.AppName)));

                foreach (var cfg in configInfo)
                {
                    var config = CreateClient(cfg);

                    // The configuration id doubles as the application's database id, so the same
                    // configuration maps to the same row on every run.
                    var dbConfig = await openIddictApplicationManager.FindByIdAsync(cfg.Id.ToString());

                    if (dbConfig is null)
                    {
                        dbConfig = new();
                        await openIddictApplicationManager.PopulateAsync(dbConfig, config);
                        dbConfig.Id = cfg.Id;
                        dbConfig.UserCreated = true;
                        // CreateClient sets no client type, so it is assigned after PopulateAsync:
                        // a null secret gives "public" and any secret gives "confidential".
                        dbConfig.ClientType = config.ClientSecret is null ? "public" : "confidential";
                        dbConfig.UserActivityAuditEnabled = cfg.ApplicationConfiguration.AppIntegrationBasicInfoDto.UserActivityAuditEnabled;
                        // The new row is added and saved through the DbContext first; UpdateAsync
                        // then runs on the saved row and receives the plain secret through its
                        // secret-taking overload.
                        await applicationDbContext.AddAsync(dbConfig);
                        await applicationDbContext.SaveChangesAsync();
                        await openIddictApplicationManager.UpdateAsync(dbConfig, config.ClientSecret);
                    }
                    else
                    {
                        // The fetched descriptor overwrites the stored values and the flags are
                        // applied again, so every run replaces local changes to these applications
                        // with the fetched configuration.
                        await openIddictApplicationManager.PopulateAsync(dbConfig, config);
                        dbConfig.ClientType = config.ClientSecret is null ? "public" : "confidential";
                        dbConfig.UserCreated = true;
                        dbConfig.UserActivityAuditEnabled = cfg.ApplicationConfiguration.AppIntegrationBasicInfoDto.UserActivityAuditEnabled;
                        await openIddictApplicationManager.UpdateAsync(dbConfig, config.ClientSecret);
                    }
                }
            }


            // Runs even when no configuration was returned. Only rows flagged UserCreated are
            // candidates, so applications created any other way are never removed here; ToList
            // loads them before the loop starts saving changes.
            var applicationsToDelete = applicationDbContext.Set<AccessApplication>().Where(x => x.UserCreated)
                .Where(dbConfig => !configIds.Contains(dbConfig.Id)).ToList();

            foreach (var config in applicationsToDelete)
            {
                // Activity rows that reference the application are removed and saved before
                // DeleteAsync, so no activity row still points to the application when it is
                // deleted.
                var userActivities = await applicationDbContext.UserActivities.Where(x => x.Application.Id == config.Id).ToArrayAsync();

                applicationDbContext.UserActivities.RemoveRange(userActivities);
                await applicationDbContext.SaveChangesAsync();
                await openIddictApplicationManager.DeleteAsync(config);
                logger.LogInformation("Deleted configuration with name {ConfigurationName} ", config.DisplayName);
            }


        }
        catch (Exception e)
        {
            logger.LogError(e, "An error occurred while executing GetConfigJob");
            // Rethrown after logging so the failure reaches the scheduler as well as the log.
            throw;
        }
    }

    /// <summary>
    /// Maps a configuration to an OpenIddict descriptor with fixed endpoint, response-type and
    /// scope permissions, implicit consent and required PKCE, plus the configured redirect URIs and
    /// grant types.
    /// </summary>
    private static OpenIddictApplicationDescriptor CreateClient(AccessClientConfig cfg)
    {
        var config = new OpenIddictApplicationDescriptor
        {
            ClientId = cfg.ApplicationConfiguration.OidcBasicInfoDto.ClientId.ToString(),
            ClientSecret = cfg.ApplicationConfiguration.ClientSecret,
            ConsentType = OpenIddictConstants.ConsentTypes.Implicit,
            DisplayName = cfg.ApplicationConfiguration.AppIntegrationBasicInfoDto.AppName,
            Permissions =
            {
                OpenIddictConstants.Permissions.Endpoints.Authorization,
                OpenIddictConstants.Permissions.Endpoints.EndSession,
                OpenIddictConstants.Permissions.Endpoints.Token,
                OpenIddictConstants.Permissions.Endpoints.Introspection,
                OpenIddictConstants.Permissions.Endpoints.Revocation,
                OpenIddictConstants.Permissions.ResponseTypes.Code,
                OpenIddictConstants.Permissions.Scopes.Email,
                OpenIddictConstants.Permissions.Scopes.Profile,
                OpenIddictConstants.Permissions.Scopes.Roles
            },
            Requirements =
            {
                OpenIddictConstants.Requirements.Features.ProofKeyForCodeExchange
            },
        };
        // Each URL string is parsed with new Uri, which throws on a relative or malformed value
        // and so aborts the whole job.
        config.RedirectUris.AddAll(cfg.ApplicationConfiguration.OidcBasicInfoDto.SignInRedirectUrls
            .Select(x => new Uri(x)));
        config.PostLogoutRedirectUris.AddAll(cfg.ApplicationConfiguration.OidcBasicInfoDto.SignOutRedirectUrls
            .Select(x => new Uri(x)));
        // Only "password" and "authorization_code" are accepted, each turned into a grant-type
        // permission by adding the OpenIddict prefix; any other value throws
        // NotSupportedException.
        config.Permissions.AddAll(cfg.ApplicationConfiguration.OidcBasicInfoDto.GrantTypes.Select(x => x switch
        {
            "password" => $"{OpenIddictConstants.Permissions.Prefixes.GrantType}{OpenIddictConstants.GrantTypes.Password}",
            "authorization_code" => $"{OpenIddictConstants.Permissions.Prefixes.GrantType}{OpenIddictConstants.GrantTypes.AuthorizationCode}",
            _ => throw new NotSupportedException($"Grant type {x} is not supported")
        }));
        return config;
    }
}
