/*
 * Serves the single stored installation record over HTTP, with one PUT that replaces it and GET
 * endpoints that each return one field of it. Every read calls
 * InstallationRepository.GetInstallation and answers 404 when no record exists. The one exception
 * is the hostname endpoint, which asks the repository for the machine's hostname instead. Storing
 * a record Base64-encodes its password, saves it, and then tells the LiveLinkListenerService to
 * reconnect.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using LanvoTec.Client.API.HostedServices.LiveLink;
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Repositories;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Client.API.Controllers
{
    /// <summary>
    /// The controller token resolves to "InstallationInfo", so the routes below sit under
    /// "/InstallationInfo" unless they start with "/".
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    public class InstallationInfoController : ControllerBase
    {
        private readonly InstallationRepository _installationRepository;
        private readonly ILogger<InstallationInfoController> _logger;
        private readonly LiveLinkListenerService _liveLinkListenerService;

        public InstallationInfoController(InstallationRepository installationRepository, ILogger<InstallationInfoController> logger,
            LiveLinkListenerService liveLinkListenerService)
        {
            _installationRepository = installationRepository;
            _logger = logger;
            _liveLinkListenerService = liveLinkListenerService;
        }

        [HttpPut]
        [Route("")]
        [ProducesResponseType(201, Type = typeof(string))]
        [ProducesResponseType(204)]
        [ProducesResponseType(400)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> StoreInstallation([FromBody] Installation installation)
        {
            _logger.LogInformation("Handling request for updating installation Name, -Identity and -Password.");

            // This check rejects requests that fail model binding or the validation attributes on
            // Installation, and returns the ModelState errors as a 400 body.
            if (!ModelState.IsValid)
            {
                _logger.LogWarning("Request for updating installation Name, -Identity and -Password failed: Error Code {ErrorCode}", HttpStatusCode.BadRequest);
                return BadRequest(ModelState);
            }

            // The password is stored as the Base64 of its UTF-8 bytes, so "abc" becomes "YWJj".
            // This is a reversible encoding and not a hash. A null Password makes GetBytes throw
            // ArgumentNullException.
            var passwordAsBytes = Encoding.UTF8.GetBytes(installation.Password);
            installation.Password = Convert.ToBase64String(passwordAsBytes);

            await _installationRepository.SetInstallation(installation);
            // Reconnect runs only after SetInstallation has been awaited, so it starts after the
            // new record has been written.
            _liveLinkListenerService.Reconnect();

            // The 201 body is the same installation object, which now carries the Base64 form of
            // the password rather than the submitted text.
            return CreatedAtAction(nameof(StoreInstallation), installation);
        }

        [HttpGet]
        [Route("privatekey")]
        [ProducesResponseType(typeof(string), 200)]
        public async Task<IActionResult> GetPrivateKey()
        {
            _logger.LogInformation("Handling request for private key");
            var installation = await _installationRepository.GetInstallation();
            if (installation == null)
            {
                _logger.LogWarning("Installation is not yet set.");
                return NotFound();
            }

            return Ok(installation.PrivateKey);
        }

        [HttpGet]
        [Route("publickey")]
        [ProducesResponseType(typeof(string), 200)]
        public async Task<IActionResult> GetPublicKey()
        {
            _logger.LogInformation("Handling request for public key");
            var installation = await _installationRepository.GetInstallation();
            if (installation == null)
            {
                _logger.LogWarning("Installation is not yet set.");
                return NotFound();
            }

            return Ok(installation.PublicKey);
        }

        [HttpGet]
        [Route("installationId")]
        [ProducesResponseType(typeof(string), 200)]
        public async Task<IActionResult> GetInstallationId()
        {
            _logger.LogInformation("Handling request for installation id");
            var installation = await _installationRepository.GetInstallation();
            // A record whose InstallationId is still Guid.Empty counts as not set, so it gets 404
            // the same as a missing record.
            if (installation == null || installation.InstallationId == Guid.Empty)
            {
                _logger.LogWarning("Installation id not yet set.");
                return NotFound();
            }

            // The id is returned in the default "D" format, for example
            // "00000000-0000-0000-0000-000000000000".
            return Ok(installation.InstallationId.ToString());
        }

        [HttpGet]
        [Route("name")]
        [ProducesResponseType(200, Type = typeof(string))]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetInstallationName()
        {
            _logger.LogInformation("Handling request for installation name.");

            var installation = await _installationRepository.GetInstallation();

            if (installation == null)
            {
                _logger.LogWarning("Request for installation name failed: Error Code {ErrorCode}", HttpStatusCode.NotFound);
                return NotFound();
            }

            return Ok(installation.Name);
        }

        [HttpGet]
        [Route("blobStorageLocation")]
        [Route("/BlobStorageLocation")]
        [ProducesResponseType(200, Type = typeof(string))]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetBlobStorageLocation()
        {
            _logger.LogInformation("Handling request for blob storage location.");

            var installation = await _installationRepository.GetInstallation();

            if (installation == null)
            {
                _logger.LogWarning("Request for blob storage location failed: Error Code {ErrorCode}", HttpStatusCode.NotFound);
                return NotFound();
            }

            return Ok(installation.BlobStorageLocation);
        }

        [HttpGet]
        [Route("identity")]
        [ProducesResponseType(200, Type = typeof(string))]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public async Task<IActionResult> GetInstallationIdentity()
        {
            _logger.LogInformation("Handling request for installation identity.");

            var installation = await _installationRepository.GetInstallation();

            if (installation == null)
            {
                _logger.LogWarning("Request for installation identity failed: Error Code {ErrorCode}", HttpStatusCode.BadRequest);
                return NotFound();
            }

            return Ok(installation.Identity);
        }

        [HttpGet]
        [Route("hostname")]
        [ProducesResponseType(200, Type = typeof(string))]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        [ProducesResponseType(500)]
        public IActionResult GetInstallationHostname()
        {
            _logger.LogInformation("Handling request for installation hostname.");

            // Unlike the other reads, this one does not load the installation record, so it can
            // answer before any installation has been stored.
            var hostname = _installationRepository.GetComputerHostname();

            // Only a null hostname leads to 404. An empty string is returned with 200.
            if (hostname == null)
            {
                _logger.LogWarning("Request for installation hostname failed: Error Code {ErrorCode}", HttpStatusCode.BadRequest);
                return NotFound();
            }

            return Ok(hostname);
        }
    }
}
