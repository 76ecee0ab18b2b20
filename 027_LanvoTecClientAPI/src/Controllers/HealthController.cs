/*
 * Exposes diagnostic GET endpoints under "health" that check DNS resolution, TCP reachability, TLS
 * certificate validation against the configured cloud client API, proxy connectivity, and report
 * operating system and runtime details. Each endpoint delegates the probe to an injected service
 * (INetworkService, IGarratoCloudService or IRuntimeInfoService) and maps the outcome onto a
 * result DTO. Failed probes mostly come back as a 200 response whose DTO reports failure, not as
 * an error status. The certificate test builds its own HttpClient so that it can capture chain
 * status text from the validation callback and report it when the TLS handshake is rejected.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using LanvoTec.Client.API.Controllers.v1.Dto;
using LanvoTec.Client.API.Model.Config.API;
using LanvoTec.Client.API.Services.Base;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Client.API.Controllers;

[Route("health")]
[ApiController]
public class HealthController : ControllerBase
{
    private readonly IGarratoCloudService _cloudService;
    private readonly INetworkService _networkService;
    private readonly ILogger<HealthController> _logger;
    private readonly IRuntimeInfoService _runtimeInfoService;

    /// <summary>
    /// Every dependency is checked for null when the controller is built, so a missing registration
    /// fails here instead of on first use.
    /// </summary>
    public HealthController(IGarratoCloudService cloudService,
        INetworkService networkService,
        ILogger<HealthController> logger, IRuntimeInfoService runtimeInfoService)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _cloudService = cloudService ?? throw new ArgumentNullException(nameof(cloudService));
        _networkService = networkService ?? throw new ArgumentNullException(nameof(networkService));
        _runtimeInfoService = runtimeInfoService ?? throw new ArgumentNullException(nameof(runtimeInfoService));
    }

    [HttpGet("dns")]
    [ProducesResponseType(200, Type = typeof(DnsTestResult))]
    [ProducesResponseType(500)]
    public async Task<ActionResult<DnsTestResult>> DnsResolvingTest(string hostname)
    {
        _logger.LogInformation("Resolving DNS query for address: {0}", hostname);

        var (success, addresses) = await _networkService.ResolveDns(hostname);

        // A failed lookup still returns 200, with a new DnsTestResult whose properties are not set
        // by this method.
        if (!success)
        {
            return new DnsTestResult();
        }

        var result = new DnsTestResult
        {
            DnsResolvedSuccessfully = true,
            IPAddresses = addresses.Select(ip => ip.ToString()).ToArray()
        };

        _logger.LogInformation("Resolved DNS query for hostname: {0}, {@1}", hostname, result);

        return result;
    }

    [HttpGet("tcp")]
    [ProducesResponseType(200, Type = typeof(TcpConnectionResult))]
    [ProducesResponseType(500)]
    public async Task<ActionResult<TcpConnectionResult>> TcpConnectionTest(
        [System.ComponentModel.DataAnnotations.Required] string ipAddress, 
        [System.ComponentModel.DataAnnotations.Required] ushort portNo)
    {
        // Only literal IPv4 or IPv6 addresses are accepted, so a hostname such as "example.org"
        // gets a 400 and no connection is attempted.
        if (!IPAddress.TryParse(ipAddress, out var address))
        {
            return BadRequest("Please provide a valid IP address.");
        }

        _logger.LogInformation("Establishing TCP connection to: {0} on port: {1}", ipAddress, portNo);

        var isConnected = await _networkService.TryConnection(address, portNo);

        // A refused or failed connection still returns 200, with a bare TcpConnectionResult that
        // does not echo the address or port.
        if (!isConnected)
        {
            return new TcpConnectionResult();
        }

        var result = new TcpConnectionResult
        {
            Port = portNo,
            IPAddress = ipAddress,
            ConnectionEstablished = true
        };
        
        _logger.LogInformation("TCP connection established: {@0}", result);

        return result;
    }

    [HttpGet("certificate")]
    [ProducesResponseType(200, Type = typeof(CertificateValidationResult))]
    [ProducesResponseType(500)]
    public async Task<ActionResult<CertificateValidationResult>> CertificationValidationTest()
    {
        _logger.LogInformation("Validating certicate against cloud services");

        // The StringBuilder is captured by the callback below and fills up during the handshake,
        // so it has to exist before the handler is created.
        var sb = new StringBuilder();
        using var certificateHandler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (sender, cert, chain, error) =>
            {
                foreach (var status in chain.ChainStatus)
                {
                    sb.AppendLine(status.StatusInformation);
                }

                return error == SslPolicyErrors.None;
            }
        };

        using var httpClient = new HttpClient(certificateHandler);
        var clientApiUri = _cloudService.ClientApiUrl();
        // A missing URL throws instead of returning a result DTO like the other failure paths do.
        if (clientApiUri == null)
        {
            throw new SystemException("Missing configuration for DP Client API.");
        }

        // The relative path is resolved against the configured base URI, so whether the base ends
        // in "/" decides whether its last segment is kept.
        var dpClientHealthUri = new Uri(clientApiUri, "v1/Health");

        HttpResponseMessage response;
        try
        {
            response = await httpClient.GetAsync(dpClientHealthUri);
            response.EnsureSuccessStatusCode();
        }
        catch (HttpRequestException he)
        {
            // A rejected certificate surfaces as an HttpRequestException that wraps an
            // AuthenticationException, and in that case the collected chain status text is
            // returned as the error. Any other request failure, including a non-success status
            // from EnsureSuccessStatusCode, reports the exception message instead.
            if (he.InnerException != null && he.InnerException is AuthenticationException)
            {
                _logger.LogError("Failed to validate certificate, chain errors: {0}", sb.ToString());

                return new CertificateValidationResult
                {
                    ErrorMessage = sb.ToString(),
                    CertificateValid = false
                };
            }

            return new CertificateValidationResult
            {
                ErrorMessage = he.Message,
                CertificateValid = false
            };
        }

        // A missing correlation header only produces a warning, and corrId then stays null, so
        // CorrelationId ends up null in the result.
        if (!response.Headers.TryGetValues("X-Correlation-ID", out var corrId))
        {
            _logger.LogWarning("Response from {0} did not contain any correlation id", dpClientHealthUri.ToString());
        }

        var responseContent = await response.Content.ReadAsStringAsync();
        // The body must be Base64 text. Input that is not valid Base64 throws a FormatException,
        // and this method does not catch it.
        var base64EncodedBytes = Convert.FromBase64String(responseContent);
        var returnContent = Encoding.UTF8.GetString(base64EncodedBytes);

        // The decoded body must match this exact string. A reachable endpoint with a valid
        // certificate but different content is still reported as not valid.
        if (returnContent != "garrato_secret")
        {
            _logger.LogWarning("Could not match the expected value from the server. Got: {0}", returnContent);
            
            return new CertificateValidationResult
            {
                CertificateValid = false,
                CorrelationId = corrId?.FirstOrDefault(),
                ErrorMessage = "Could not read the data from the cloud endpoint."
            };
        }
        
        var result =  new CertificateValidationResult
        {
            ErrorMessage = "",
            CorrelationId = corrId?.FirstOrDefault(),
            CertificateValid = true
        };
        
        _logger.LogInformation("Certificate validated: {@0}", result);

        return result;
    }
    
    [HttpGet("os")]
    [ProducesResponseType(200, Type = typeof(OsInformationDto))]
    public ActionResult<OsInformationDto> GetOsInfo()
    {
        var info = _runtimeInfoService.GetOperatingSystemInfo(_logger);
        return Ok(new OsInformationDto { Type = info.Type, Arch = info.Arch, Description = info.Description});
    }
    
    [HttpGet("runtime")]
    [ProducesResponseType(200, Type = typeof(ProcessInformationDto))]
    public ActionResult<ProcessInformationDto> GetProcessInfo()
    {
        var info = _runtimeInfoService.GetFrameworkInfo();
        return Ok(new ProcessInformationDto { Name = info.Name, Arch = info.Arch});
    }

    [HttpGet("proxy")]
    [ProducesResponseType(200, Type = typeof(bool))]
    public async Task<IActionResult> TestHttpProxyConnection([FromQuery] Uri proxyUrl, [FromQuery] Uri testUrl, System.Threading.CancellationToken cancellationToken)
    {
        // The target URL goes first and the proxy second, which is the reverse of the query
        // parameter order. The boolean result is returned as-is with 200.
        var canConnect = await _networkService.TryProxyConnection(testUrl,proxyUrl,cancellationToken);
        return Ok(canConnect);
    }
}
