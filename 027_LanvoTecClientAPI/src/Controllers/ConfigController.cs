/*
 * Exposes configuration and client tokens over HTTP GET, mostly by delegating to the cloud service
 * for endpoint URIs and to the auth service for tokens. GetConfig reaches the config service with
 * the service name taken from the route. The cloud config endpoint combines four separate URI
 * lookups into one response object. The two token actions use root-level routes, so they sit
 * outside the controller's "config" prefix.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using LanvoTec.Client.API.Model.Config.API;
using LanvoTec.Client.API.Services.Authentication;
using LanvoTec.Client.API.Services.Base;
using LanvoTec.Client.API.Services.Config;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Client.API.Controllers
{
    [Route("config")]
    [ApiController]
    public class ConfigController : ControllerBase
    {
        private readonly IAuthService _authService;
        private readonly IGarratoCloudService _garratoCloudService;
        private readonly ILogger<ConfigController> _logger;
        private readonly IConfigService _configService;

        public ConfigController(
            IAuthService authService,
            IGarratoCloudService garratoCloudService,
            ILogger<ConfigController> logger,
            IConfigService configService)
        {
            // These two dependencies are null-checked so that a missing registration fails when
            // the controller is constructed; the logger and the config service are stored without
            // this check.
            _authService =
                authService ?? throw new ArgumentNullException(nameof(authService));

            _garratoCloudService =
                garratoCloudService ?? throw new ArgumentNullException(nameof(garratoCloudService));

            _logger = logger;
            _configService = configService;
        }

        [HttpGet]
        [Route("service/{serviceName}")]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.OK)]
        public async Task<IActionResult> GetConfig(string serviceName)
        {
            _logger.LogInformation("Handling request for configuration");

            // The route segment is passed through unchanged, and whatever the service returns is
            // sent back with a 200 response.
            var config = await _configService.GetConfigAsync(serviceName);

            return Ok(config);
        }

        [HttpGet]
        [Route("AuthServiceUrl")]
        [ProducesResponseType(200, Type = typeof(string))]
        [ProducesResponseType(404)]
        public IActionResult GetAuthEndpoint()
        {
            _logger.LogInformation("Handling request for Identity Server Url.");

            var authenticationUrl = _garratoCloudService.AuthenticationUrl();

            // A null URL is the only case that produces 404; any non-null Uri is returned as its
            // AbsoluteUri text.
            if (authenticationUrl == null)
            {
                _logger.LogWarning("Request for Identity Server Url failed: {ErrorCode}.", HttpStatusCode.NotFound);
                return NotFound();
            }

            return Ok(authenticationUrl.AbsoluteUri);
        }


        [HttpGet]
        [Route("serviceEndpoint/")]
        public IActionResult GetServiceEndpoint()
        {
            return Ok(_garratoCloudService.GetBaseUri());
        }

        [HttpGet]
        [Route("ServerAddress/{protocol}")]
        public IActionResult GetServerAddress(string protocol)
        {
            return Ok(_garratoCloudService.GetConnectionInfo(protocol));
        }


        [HttpGet]
        [Route("cloud")]
        [ProducesResponseType(200, Type = typeof(CloudConfig))]
        [ProducesResponseType(404)]
        public ActionResult<CloudConfig> GetCloudConfig()
        {
            _logger.LogInformation("Handling request for Cloud Config.");

            // None of these four lookups is null-checked, unlike in GetAuthEndpoint, so a null
            // from any of them throws inside FormatUri instead of producing a 404.
            var authenticationUrl = _garratoCloudService.AuthenticationUrl();
            var liveLinkUrl = _garratoCloudService.LiveLinkUrl();
            var clientApiUrl = _garratoCloudService.ClientApiUrl();
            var userPublicUrl = _garratoCloudService.UserPublicUrl();

            // Splits a Uri into its parts and trims the trailing slash from the full text. For
            // example, a root https URI with no explicit port has an AbsoluteUri ending in "/",
            // which is dropped here. Its PortNumber is 443, because Uri.Port reports the scheme
            // default when no port is given.
            CloudEndpoint FormatUri(string description, Uri uri) =>
                new CloudEndpoint
                {
                    Description = description,
                    Hostname = uri.Host,
                    Schema = uri.Scheme,
                    PortNumber = uri.Port,
                    Uri = uri.AbsoluteUri.TrimEnd('/')
                };

            var result = new CloudConfig
            {
                AuthenticationUrl = FormatUri("Identity Server", authenticationUrl),
                LiveLinkUrl = FormatUri("LiveLink API", liveLinkUrl),
                ClientApiUrl = FormatUri("Client API", clientApiUrl),
                UserPublicUrl = FormatUri("User API", userPublicUrl),
            };

            return Ok(result);
        }

        [HttpGet]
        [Route("/Token")]
        [ProducesResponseType(200, Type = typeof(string))]
        public async Task<IActionResult> GetToken()
        {
            _logger.LogInformation("Handling request for Token.");

            var token = await _authService.GetClientToken();

            // Only the ReferenceToken field of the token object reaches the caller.
            return Ok(token.ReferenceToken);
        }

        [HttpGet]
        [Route("/ForceNewToken")]
        [ProducesResponseType(200, Type = typeof(string))]
        public async Task<IActionResult> GetForceNewToken()
        {
            _logger.LogInformation("Handling request for force new Token.");

            var token = await _authService.ForceRefreshClientToken();

            return Ok(token.ReferenceToken);
        }
    }
}
