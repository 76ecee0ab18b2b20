/*
 * Obtains an access token for this installation from an identity server, caches it in the token
 * repository and uses AuthCoordinator to order concurrent requests. GetClientToken refuses work
 * while a deactivation backoff is active, then takes a turn from the coordinator, returns the
 * stored token or requests a new one, and releases the turn in its finally block. GetAccessToken
 * finds the token endpoint from the cloud authentication URL and performs a password grant with
 * the stored installation identity and decoded password. A rejection described as
 * installation_inactive starts the backoff, so later calls fail fast without contacting the
 * server.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using IdentityModel.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text;
using LanvoTec.Client.API.Infrastructure.Exceptions;
using LanvoTec.Client.API.Repositories;
using LanvoTec.Client.API.Services.Base;
using Polly.Timeout;
using LanvoTec.Client.API.Infrastructure.Entities;

namespace LanvoTec.Client.API.Services.Authentication
{
    public class AuthService : IAuthService
    {
        private readonly HttpClient _httpClient;
        private readonly IConfiguration _configuration;
        private readonly IGarratoCloudService _garratoCloudService;
        private readonly ILogger<IAuthService> _logger;
        private readonly ApplicationOptions _options;
        private readonly TokenRepository _tokenRepository;
        private readonly InstallationRepository _installationRepository;
        private readonly AuthCoordinator _authCoordinator;


        public AuthService(
            HttpClient httpClient,
            IConfiguration configuration,
            IGarratoCloudService garratoCloudService,
            ILogger<IAuthService> logger,
            IOptions<ApplicationOptions> options,
            TokenRepository tokenRepository,
            InstallationRepository installationRepository,
            AuthCoordinator authCoordinator
            )
        {
            _httpClient = httpClient;
            _configuration = configuration;
            _garratoCloudService = garratoCloudService;
            _logger = logger;
            _options = options.Value;
            _tokenRepository = tokenRepository;
            _installationRepository = installationRepository;
            _authCoordinator = authCoordinator;

        }

        /// <summary>
        /// Deleting the stored token first means the GetClientToken call below finds none and
        /// requests a fresh one from the server, unless backoff makes it throw.
        /// </summary>
        public async Task<ClientToken> ForceRefreshClientToken()
        {
            _logger.LogInformation("Force refreshing token");
            await _tokenRepository.RemoveTokenAsync();
            var token = await this.GetClientToken();
            return token;
        }

        
        public async Task<ClientToken> GetClientToken()
        {
            // Checked before taking a coordinator turn, so a deactivated installation fails
            // without waiting on other callers; the window lasts the configured number of hours
            // set by SetBackoff.
            if (_authCoordinator.IsInBackoff())
            {
                throw new Exception("Installation is deactivated - In back off mode");
            }
            try
            {
                // Waits until no other caller holds a round, so one caller at a time reads and
                // possibly refreshes the token; a caller arriving during a refresh then reads the
                // newly stored token.
                await _authCoordinator.StartAuth();
                var token = await _tokenRepository.GetToken();
                if (token == null)
                {
                    token = await GetAccessToken();
                    await _tokenRepository.SetToken(token);
                }
                return token;
            }
            finally
            {
                // Runs even when the fetch throws, otherwise callers waiting in StartAuth would
                // never resume.
                _authCoordinator.SetAuthComplete();
            }
        }

        private async Task<ClientToken> GetAccessToken()
        {

            var authUrl = _garratoCloudService.AuthenticationUrl();

            if (authUrl == null)
            {
                throw new SystemException($"Missing configuration for authentication server. This is a fatal error.");
            }


            // An explicit option wins; otherwise the AuthRequireHttps setting is parsed, and only
            // a value that parses as false turns HTTPS off, e.g. "False" gives false while a
            // missing or "no" value gives true.
            var requireHttps = _options.AuthRequireHttps ??
                               ((!bool.TryParse(_configuration["AuthRequireHttps"], out var result) || result));

            var clientAuthServer = _httpClient;

            var disco = await clientAuthServer.GetDiscoveryDocumentAsync(
                   new DiscoveryDocumentRequest
                   {
                       Address = authUrl.AbsoluteUri,
                       Policy =  new DiscoveryPolicy()
                       {
                           //Clientserver DNS name does not match cert   
                           ValidateIssuerName = false,
                           RequireHttps = requireHttps
                       }
                   });

            if (disco.IsError)
            {
                throw new Exception("Can't find identity server: " + disco.Error);
            }

            var installation = await _installationRepository.GetInstallation();
            if (installation == null)
            {
                throw new ClientDomainException("The installation is not set.");
            }

            // The stored password is Base64 of UTF-8 bytes; a value that is not valid Base64 makes
            // FromBase64String throw FormatException.
            var data = Convert.FromBase64String(installation.Password);
            var password = System.Text.Encoding.UTF8.GetString(data);
            
            var tokenResponse = await clientAuthServer.RequestPasswordTokenAsync(new PasswordTokenRequest
            {
                Address = disco.TokenEndpoint,
                ClientId = "YOUR_CLIENT_ID",
                ClientSecret = "YOUR_CLIENT_SECRET",
                UserName = installation.Identity,
                Password = password,
                Scope = "installation"
            });

            if (tokenResponse.IsError)
            {
                // Only this error description starts the backoff; other token errors just throw,
                // so the next call retries at once.
                if (tokenResponse.ErrorDescription == "installation_inactive")
                {
                    _authCoordinator.SetBackoff();
                }
                throw new Exception("Error getting token: " + tokenResponse.Error);
            }

            var ct = new ClientToken() {Id = DateTime.UtcNow.Second, ReferenceToken = tokenResponse.AccessToken};
            return ct;
        }
    }
}
