/*
 * Rewrites the Roundcube webmail oauth_config.php under the data directory, based on the
 * OAuthDisabled feature flag. With the flag off, it writes a full generic OAuth PHP config holding
 * the client id, the client secret and the access-client address. With the flag on, it writes a
 * bare "<?php", which leaves the file with no settings. The flag query and the three mediator
 * calls run before the try block, so their failures propagate, while path and write errors are
 * only logged.
 */
using IxdeTec.Client.Shared.Infrastructure;
using IxdeTec.Ship.Common.Domain.Queries;
using Dapper;
using MediatR;
using Microsoft.Extensions.Options;
using System.Data.Common;

namespace IxdeTec.Ship.Worker.Service.Domain.RoundcubeConfig;

public record OverwriteRoundcubeConfigCommand : IRequest;
public class OverwriteRoundcubeConfigCommandHandler : IRequestHandler<OverwriteRoundcubeConfigCommand>
{
  private const string _roundcubeClientIdConfigKey = "ROUNDCUBE_CLIENT_ID";
  private const string _roundcubeClientSecretConfigKey = "ROUNDCUBE_CLIENT_SECRET";

  private readonly DbConnection _dbConnection;
  private readonly IMediator _mediator;
  private readonly ILogger<OverwriteRoundcubeConfigCommand> _logger;
  private readonly ServiceAddressOptions _serviceAddressOptions;

  public OverwriteRoundcubeConfigCommandHandler(
    DbConnection dbConnection,
    IMediator mediator,
    ILogger<OverwriteRoundcubeConfigCommand> logger,
    IOptions<ServiceAddressOptions> serviceAddressOptions)
  {
    _dbConnection = dbConnection;
    _mediator = mediator;
    _logger = logger;
    _serviceAddressOptions = serviceAddressOptions.Value;
  }

  public async Task Handle(OverwriteRoundcubeConfigCommand request, CancellationToken cancellationToken)
  {
    _logger.LogDebug("Overwriting roundcube config");

    // Dapper's ExecuteScalarAsync takes the first column of the first row; when no flag row
    // exists, the result is false and the OAuth config is written.
    bool isOAuthDisabled = await _dbConnection.ExecuteScalarAsync<bool>("SELECT VFF_ISACTIVE FROM DV_VESSELFEATUREFLAG WHERE VFF_FEATUREFLAGNAME = 'OAuthDisabled'");

    _logger.LogDebug("'OAuthDisabled' feature flag value is: {FeatureFlagValue}", isOAuthDisabled);

    var dataDir = await _mediator.Send(new GetDataDirQuery(), cancellationToken);
    var clientId = await _mediator.Send(new GetConfigValue(_roundcubeClientIdConfigKey), cancellationToken);
    var clientSecret = await _mediator.Send(new GetConfigValue(_roundcubeClientSecretConfigKey), cancellationToken);
    var ixdeTecApiBaseAddress = _serviceAddressOptions.AccessClientAddress.TrimEnd('/');
    try
    {
      var path = Path.Combine(dataDir, "Web", "Root", "Ship", "Services", "Webmail", "config");
      var overwritePath = Path.Combine(path, "oauth_config.php");

      if (!isOAuthDisabled)
      {
        // The id and secret are pasted verbatim between single quotes. The authorize and logout
        // URIs are built by PHP from the request's HTTP_HOST, while the token and userinfo URIs
        // use the configured address.
        var mockDataString = $@"<?php

$config['oauth_provider'] = 'generic';
$config['oauth_provider_name'] = 'Garrato';
$config['oauth_client_id'] = '{clientId}';
$config['oauth_client_secret'] = '{clientSecret}';
$config['post_logout_redirect_uri'] = 'http://'. $_SERVER[""HTTP_HOST""] . '/webmail';
$config['oauth_auth_uri'] = 'http://' . $_SERVER[""HTTP_HOST""] . '/auth/connect/authorize';
$config['oauth_token_uri'] = '{ixdeTecApiBaseAddress}/connect/token';
$config['oauth_identity_uri'] = '{ixdeTecApiBaseAddress}/connect/userinfo';
$config['oauth_login_redirect'] =  'true';
$config['oauth_scope'] = 'openid offline_access mail';
$config['oauth_auth_parameters'] = [];
$config['oauth_identity_fields'] =  ['email'];";
        // This replaces any existing file. The config directory must already exist; otherwise the
        // exception is logged below.
        await File.WriteAllTextAsync(overwritePath, mockDataString, cancellationToken);
      }
      else
      {
        await File.WriteAllTextAsync(overwritePath, "<?php", cancellationToken);
      }
    }
    catch (Exception ex)
    {
      // Only the message is logged, and the handler still completes normally.
      _logger.LogError("Error occurred during managing roundcube OAuth config: {ExceptionMessage}", ex.Message);
    }
  }
}
