/*
 * Seeds the OpenIddict store in the background at host startup. It fetches generated secrets for
 * seven confidential client ids from the config key-value service, creates or updates the
 * application registrations, and then creates or updates the mail and api scopes. ExecuteAsync
 * repeats Initialize every 30 seconds until one pass completes without throwing, and then returns.
 * Each pass opens its own service scope, so the scoped managers are fresh for each attempt. The
 * public clients, shipgui and workspace-native, carry no secret. Applications created during a
 * pass get user-activity auditing switched on right after creation.
 */
using Microsoft.Extensions.Hosting;
using Access.Client.Shared;
using static Access.Client.Shared.ConfigKeyValue;
using BranoLin.Client.Data;
using BranoLin.Client.Configuration;
using BranoLin.Client.Utils;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Configuration;
using OpenIddict.Abstractions;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace BranoLin.Client;

public class Worker(
    IServiceProvider _serviceProvider, 
    ConfigKeyValueClient _configKeyValueClient, 
    ILogger<Worker> _logger,
    Microsoft.Extensions.Options.IOptions<GetClientSecretsOptions> _getClientSecretsOptions) : BackgroundService
{
    /// <summary>
    /// These fields are initialized from the primary constructor parameters of the same names and
    /// shadow them, so members read the fields.
    /// </summary>
    private IServiceProvider _serviceProvider = _serviceProvider;
    private ConfigKeyValueClient _configKeyValueClient = _configKeyValueClient;
    private ILogger<Worker> _logger = _logger;

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // A successful pass ends the loop through break. A failed pass is logged, waits, and runs
        // again with the same token.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Initialize(cancellationToken);
                _logger.LogInformation("Finished initializing");
                break;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to initialize, retrying in 30 seconds...");
                // If cancellation comes during the wait, Task.Delay throws out of the catch block,
                // which ends ExecuteAsync.
                await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
            }
        }
    }
    
    /// <summary>
    /// Order matters. A missing webmail secret throws so the pass is retried. A missing secret for a
    /// later client returns early, which skips every later client and both scopes but still counts
    /// as a success, so there is no retry.
    /// </summary>
    private async Task Initialize(CancellationToken cancellationToken)
    {
        // The scope is disposed at the end of each attempt, including when an exception leaves
        // Initialize.
        await using var scope = _serviceProvider.CreateAsyncScope();
        
        // Secrets are fetched before the store is touched, so a bad reply throws with no
        // registration changed on that attempt.
        var clientSecretsResponse = await GetClientSecrets(cancellationToken);
        
        var _db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var openIddictApplicationManager = scope.ServiceProvider.GetRequiredService<IOpenIddictApplicationManager>();

        // FindClientSecretFor uses First, so a reply without a roundcube entry throws there; only
        // an entry that is present but empty reaches the check below.
        var roundcubeClientSecret = FindClientSecretFor("roundcube", clientSecretsResponse);
        if (string.IsNullOrEmpty(roundcubeClientSecret))
        {
            _logger.LogError("Client secret for roundcube not found");
            throw new InvalidOperationException("Client secret for roundcube not found");
        }

        // Roundcube is confidential, uses implicit consent, is allowed the code and refresh-token
        // flows plus introspection, and gets the custom mail scope through the scope permission
        // prefix.
        var roundcubeApplication = new OpenIddictApplicationDescriptor
        {
            ClientId = "roundcube",
            ClientSecret = roundcubeClientSecret,
            ClientType = "confidential",
            ConsentType = "implicit",
            Permissions = { 
                Permissions.Endpoints.Authorization, 
                Permissions.Endpoints.EndSession,
                Permissions.Endpoints.Token,
                Permissions.Endpoints.Revocation,
                Permissions.ResponseTypes.Code,
                Permissions.GrantTypes.AuthorizationCode,
                Permissions.GrantTypes.RefreshToken,
                Permissions.Scopes.Email,
                Permissions.Scopes.Profile,
                Permissions.Endpoints.Introspection,
                $"{Permissions.Prefixes.Scope}mail"
            },
            RedirectUris =
            {
                new Uri("http://localhost/Shore/Services/Webmail/index.php/login/oauth"), // when login is managed by BranoLin
            },
            DisplayName = "Webmail",
        };
        
        // For an existing entry, PopulateAsync copies the descriptor onto the stored entity.
        // UpdateAsync then uses the overload that also takes the secret, so every pass refreshes
        // both roundcube's settings and its secret.
        if (await openIddictApplicationManager.FindByClientIdAsync("roundcube") is AccessApplication roundcubeDbConfig)
        {
            await openIddictApplicationManager.PopulateAsync(roundcubeDbConfig, roundcubeApplication);
            await openIddictApplicationManager.UpdateAsync(roundcubeDbConfig, roundcubeClientSecret, cancellationToken);
        }
        else
        {
            var created = await openIddictApplicationManager.CreateAsync(roundcubeApplication);
            // The created object is cast to AccessApplication so the audit flag can be set on it.
            await SetUserActivityEnabled(openIddictApplicationManager, created as AccessApplication);
        }
        
        // SHIP GUI APP
        var shipGuiApplication = new OpenIddictApplicationDescriptor
        {
            ClientId = "shipgui",
            ConsentType = "implicit",
            ClientType = "public",
            Permissions = { 
                Permissions.Endpoints.Authorization, 
                Permissions.Endpoints.EndSession,
                Permissions.Endpoints.Revocation,
                Permissions.GrantTypes.RefreshToken,
                Permissions.Endpoints.Token,
                Permissions.ResponseTypes.Code,
                Permissions.GrantTypes.AuthorizationCode,
                Permissions.Scopes.Email,
                Permissions.Scopes.Profile,
                $"{Permissions.Prefixes.Scope}api",
                $"{Permissions.Prefixes.Scope}mail"
            },
            RedirectUris =
            {
                new Uri("http://localhost/Shore/Services/Webmail/index.php/login/oauth"), // when login is managed by BranoLin
            },
            Requirements = {
                Requirements.Features.ProofKeyForCodeExchange 
            },
            DisplayName = "Ship GUI",
        };
        
        // Shipgui is public and requires PKCE. It shares roundcube's redirect URI and is updated
        // without a secret because it has none.
        if (await openIddictApplicationManager.FindByClientIdAsync("shipgui") is AccessApplication shipGuiDbConfig)
        {
            await openIddictApplicationManager.PopulateAsync(shipGuiDbConfig, shipGuiApplication);
            await openIddictApplicationManager.UpdateAsync(shipGuiDbConfig);
        }
        else
        {
            var created = await openIddictApplicationManager.CreateAsync(shipGuiApplication);
            await SetUserActivityEnabled(openIddictApplicationManager, created as AccessApplication);
        }

        // Workspace-native is handled before the imap block, so an early return further down still
        // leaves it registered and refreshed.
        await RegisterWorkspaceNativeClient(openIddictApplicationManager, cancellationToken);

        // IMAP APP
        if (await openIddictApplicationManager.FindByClientIdAsync("imap") is null)
        {
            // The secret is checked only when imap is new; an existing imap goes to
            // UpdateClientSecret instead. Example: an empty imap secret on a fresh store leaves
            // roundcube, shipgui and workspace-native in place, and nothing after imap is written.
            var imapClientSecret = FindClientSecretFor("imap", clientSecretsResponse);
            if (string.IsNullOrEmpty(imapClientSecret))
            {
                _logger.LogError("Client secret for imap not found");
                return;
            }

            // This client is granted only the introspection endpoint. The ldap, shipapi, smtp,
            // pop3 and emailclient registrations below have the same shape.
            var imapApplication = new OpenIddictApplicationDescriptor
            {
                ClientId = "imap",
                ClientSecret = imapClientSecret,
                Permissions = { Permissions.Endpoints.Introspection },
                DisplayName = "IMAP",
            };
            var created = await openIddictApplicationManager.CreateAsync(imapApplication);
            await SetUserActivityEnabled(openIddictApplicationManager, created as AccessApplication);
        }
        else
        {
            // The secret of an existing imap is rewritten only when the stored value differs from
            // the one just received.
            await UpdateClientSecret(openIddictApplicationManager, "imap", clientSecretsResponse);
        }

        // LDAP APP
        if (await openIddictApplicationManager.FindByClientIdAsync("ldap") is null)
        {
            // The ldap branch follows the same create-or-refresh rule as imap, and its return also
            // skips every client after it and both scopes.
            var ldapClientSecret = FindClientSecretFor("ldap", clientSecretsResponse);
            if (string.IsNullOrEmpty(ldapClientSecret))
            {
                _logger.LogError("Client secret for ldap not found");
                return;
            }

            var ldapApplication = new OpenIddictApplicationDescriptor
            {
                ClientId = "ldap",
                ClientSecret = ldapClientSecret,
                Permissions = { Permissions.Endpoints.Introspection },
                DisplayName = "LDAP",
            };
            var created = await openIddictApplicationManager.CreateAsync(ldapApplication);
            await SetUserActivityEnabled(openIddictApplicationManager, created as AccessApplication);
        }
        else
        {
            await UpdateClientSecret(openIddictApplicationManager, "ldap", clientSecretsResponse);
        }

        // SHIP API APP
        if (await openIddictApplicationManager.FindByClientIdAsync("shipapi") is null)
        {
            // The shipapi branch follows the same rule; shipapi is later listed as the only
            // resource of the api scope.
            var shipApiClientSecret = FindClientSecretFor("shipapi", clientSecretsResponse);
            if (string.IsNullOrEmpty(shipApiClientSecret))
            {
                _logger.LogError("Client secret for shipapi not found");
                return;
            }

            var shipApiApplication = new OpenIddictApplicationDescriptor
            {
                ClientId = "shipapi",
                ClientSecret = shipApiClientSecret,
                Permissions = { Permissions.Endpoints.Introspection },
                DisplayName = "Ship API",
            };
            var created = await openIddictApplicationManager.CreateAsync(shipApiApplication);
            await SetUserActivityEnabled(openIddictApplicationManager, created as AccessApplication);
        }
        else
        {
            await UpdateClientSecret(openIddictApplicationManager, "shipapi", clientSecretsResponse);
        }

        // SMTP APP
        if (await openIddictApplicationManager.FindByClientIdAsync("smtp") is null)
        {
            // The smtp branch follows the same create-or-refresh rule.
            var smtpClientSecret = FindClientSecretFor("smtp", clientSecretsResponse);
            if (string.IsNullOrEmpty(smtpClientSecret))
            {
                _logger.LogError("Client secret for smtp not found");
                return;
            }

            var smtpApplication = new OpenIddictApplicationDescriptor
            {
                ClientId = "smtp",
                ClientSecret = smtpClientSecret,
                Permissions = { Permissions.Endpoints.Introspection },
                DisplayName = "Smtp",
            };
            var created = await openIddictApplicationManager.CreateAsync(smtpApplication);
            await SetUserActivityEnabled(openIddictApplicationManager, created as AccessApplication);
        }
        else
        {
            await UpdateClientSecret(openIddictApplicationManager, "smtp", clientSecretsResponse);
        }

        // POP3 APP
        if (await openIddictApplicationManager.FindByClientIdAsync("pop3") is null)
        {
            // An empty pop3 secret on a new registration returns here, which also leaves out
            // emailclient and both scopes.
            var pop3ClientSecret = FindClientSecretFor("pop3", clientSecretsResponse);
            if (string.IsNullOrEmpty(pop3ClientSecret))
            {
                _logger.LogError("Client secret for pop3 not found");
                return;
            }

            var pop3Application = new OpenIddictApplicationDescriptor
            {
                ClientId = "pop3",
                ClientSecret = pop3ClientSecret,
                Permissions = { Permissions.Endpoints.Introspection },
                DisplayName = "Pop3",
            };
            var created = await openIddictApplicationManager.CreateAsync(pop3Application);
            await SetUserActivityEnabled(openIddictApplicationManager, created as AccessApplication);
        }

        // Unlike the other clients, pop3 runs UpdateClientSecret on both paths, so a newly created
        // pop3 is compared against the same reply straight after creation.
        await UpdateClientSecret(openIddictApplicationManager, "pop3", clientSecretsResponse);

        // EMAIL APP
        if (await openIddictApplicationManager.FindByClientIdAsync("emailclient") is null)
        {
            // Emailclient is the last application. An empty secret here skips only the two scope
            // steps.
            var emailclientSecret = FindClientSecretFor("emailclient", clientSecretsResponse);
            if (string.IsNullOrEmpty(emailclientSecret))
            {
                _logger.LogError("Client secret for emailclient not found");
                return;
            }

            var emailclientApplication = new OpenIddictApplicationDescriptor
            {
                ClientId = "emailclient",
                ClientSecret = emailclientSecret,
                Permissions = { Permissions.Endpoints.Introspection },
                DisplayName = "Email Client",
            };
            var created = await openIddictApplicationManager.CreateAsync(emailclientApplication);
            await SetUserActivityEnabled(openIddictApplicationManager, created as AccessApplication);
        }
        else
        {
            await UpdateClientSecret(openIddictApplicationManager, "emailclient", clientSecretsResponse);
        }

        // SCOPES

        var scopeManager = scope.ServiceProvider.GetRequiredService<IOpenIddictScopeManager>();
        // The mail scope lists five clients as its resources: imap, pop3, smtp, ldap and
        // emailclient.
        var mailScopeDescriptor = new OpenIddictScopeDescriptor
        {
            Name = "mail",
            Resources = { "imap", "pop3", "smtp", "ldap", "emailclient" }
        };

        // An existing scope is overwritten from the descriptor on every pass, so its resource list
        // always ends up matching the one above.
        var existingMailScope = await scopeManager.FindByNameAsync("mail", cancellationToken);
        if (existingMailScope is not null)
        {
            await scopeManager.PopulateAsync(existingMailScope, mailScopeDescriptor, cancellationToken);
            await scopeManager.UpdateAsync(existingMailScope, cancellationToken);
        }
        else
        {
            await scopeManager.CreateAsync(mailScopeDescriptor, cancellationToken);
        }

        // The api scope names shipapi as its only resource and follows the same
        // create-or-overwrite step.
        var apiScopeDescriptor = new OpenIddictScopeDescriptor
        {
            Name = "api",
            Resources = { "shipapi" }
        };

        var existingApiScope = await scopeManager.FindByNameAsync("api", cancellationToken);
        if (existingApiScope is not null)
        {
            await scopeManager.PopulateAsync(existingApiScope, apiScopeDescriptor, cancellationToken);
            await scopeManager.UpdateAsync(existingApiScope, cancellationToken);
        }
        else
        {
            await scopeManager.CreateAsync(apiScopeDescriptor, cancellationToken);
        }
    }

    /// <summary>
    /// Public and static, so it can be used outside this worker. It builds a public client with no
    /// secret, limited to the token and revocation endpoints with the token-exchange and
    /// refresh-token grants. It has no authorization endpoint and no redirect URIs. Its id is not
    /// in the secrets request.
    /// </summary>
    public static OpenIddictApplicationDescriptor CreateWorkspaceNativeDescriptor()
    {
        return new OpenIddictApplicationDescriptor
        {
            ClientId = ClientIds.WorkspaceNative,
            ClientType = "public",
            ConsentType = "implicit",
            DisplayName = "Workspace native apps",
            Permissions =
            {
                Permissions.Endpoints.Token,
                Permissions.Endpoints.Revocation,
                Permissions.GrantTypes.TokenExchange,
                Permissions.GrantTypes.RefreshToken,
                Permissions.Scopes.Email,
                Permissions.Scopes.Profile,
                $"{Permissions.Prefixes.Scope}mail",
                $"{Permissions.Prefixes.Scope}api"
            }
        };
    }

    private async Task RegisterWorkspaceNativeClient(IOpenIddictApplicationManager openIddictApplicationManager, CancellationToken cancellationToken)
    {
        var descriptor = CreateWorkspaceNativeDescriptor();

        // Like roundcube and shipgui, an existing entry is fully overwritten from the descriptor
        // on every pass; a new one is created and gets auditing enabled.
        if (await openIddictApplicationManager.FindByClientIdAsync(ClientIds.WorkspaceNative, cancellationToken) is AccessApplication existing)
        {
            await openIddictApplicationManager.PopulateAsync(existing, descriptor, cancellationToken);
            await openIddictApplicationManager.UpdateAsync(existing, cancellationToken);
        }
        else
        {
            var created = await openIddictApplicationManager.CreateAsync(descriptor, cancellationToken);
            await SetUserActivityEnabled(openIddictApplicationManager, created as AccessApplication);
        }
    }

    /// <summary>
    /// Enables user-activity auditing on a newly created application.
    /// </summary>
    private static async Task SetUserActivityEnabled(IOpenIddictApplicationManager openIddictApplicationManager, AccessApplication application)
    {
        // This sets the flag on the entity and then persists it with a second update. It is only
        // called right after CreateAsync.
        application.UserActivityAuditEnabled = true;
        await openIddictApplicationManager.UpdateAsync(application);
    }
    
    private static string FindClientSecretFor(string clientId, GenerateClientSecretsReply clientSecretsResponse)
    {
        // First throws InvalidOperationException when no entry has the id; if several entries
        // share an id, the first one wins. The returned secret itself may still be empty.
        return clientSecretsResponse.ClientDetails
            .Where(x => x.ClientId == clientId)
            .Select(x => x.ClientSecret)
            .First();
    }

    /// <summary>
    /// Requests secrets for the seven confidential clients in one call.
    /// </summary>
    private async Task<GenerateClientSecretsReply> GetClientSecrets(CancellationToken cancellationToken)
    {
        GenerateClientSecretsReply? clientSecretReply = null;
        var clientSecretsRequest = new GenerateClientSecretsRequest
        {
            ClientIds =
            {
                ClientIds.Roundcube,
                ClientIds.Imap,
                ClientIds.ShipApi,
                ClientIds.Smtp,
                ClientIds.Pop3,
                ClientIds.Ldap,
                ClientIds.EmailClient,
            },
        };

        clientSecretReply = await _configKeyValueClient.GenerateClientSecretsAsync(clientSecretsRequest, cancellationToken: cancellationToken);
        // Only the count is checked, not which ids came back. For example, a reply with six
        // entries throws and Initialize is retried 30 seconds later; seven entries with a repeated
        // id pass this check.
        if (clientSecretReply != null && clientSecretReply.ClientDetails.Count == clientSecretsRequest.ClientIds.Count)
        {
            return clientSecretReply;
        }
        throw new Exception("Did not receive the correct number of client details.");
    }
    
    /// <summary>
    /// Looks up the application by id and replaces its stored secret only when the stored value
    /// differs from the one received. Nothing happens if the application is not found or not an
    /// AccessApplication. The secret is read before that check, so an id missing from the reply
    /// throws either way.
    /// </summary>
    private static async Task UpdateClientSecret(IOpenIddictApplicationManager openIddictApplicationManager, string clientId,
        GenerateClientSecretsReply clientSecretsResponse)
    {
        var application = await openIddictApplicationManager.FindByClientIdAsync(clientId);
        var currentClientSecret = FindClientSecretFor(clientId, clientSecretsResponse);
        if (application is AccessApplication accessApplication && accessApplication.ClientSecret != currentClientSecret)
        {
            // The overload that takes the secret is used so that the new value is written along
            // with the entity.
            await openIddictApplicationManager.UpdateAsync(accessApplication, currentClientSecret);
        }
    }
}
