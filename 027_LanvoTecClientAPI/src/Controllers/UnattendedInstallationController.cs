/*
 * Activates this installation from an activation code posted as a JSON string to
 * UnattendedInstallation/:activate. It generates a random Guid password and sends it, with the
 * code and the host name, to IUnattendedInstallationService. It then stores the returned identity,
 * name and installation id locally together with that password. The live link is reconnected only
 * after the installation has been saved, and the service's result is returned with 200.
 */
using LanvoTec.Client.API.Exceptions;
using LanvoTec.Client.API.HostedServices.LiveLink;
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Repositories;
using LanvoTec.Client.API.Services.UnattendedInstallation;
using LanvoTec.Client.API.Services.UnattendedInstallation.Dto;
using Microsoft.AspNetCore.Mvc;
using System.Text;

namespace LanvoTec.Client.API.Controllers;

[Route("UnattendedInstallation")]
[ApiController]
public class UnattendedInstallationController : ControllerBase
{
    private readonly InstallationRepository _installationRepository;
    private readonly IUnattendedInstallationService _unattendedInstallationService;
    private readonly ILogger<UnattendedInstallationController> _logger;
    private readonly LiveLinkListenerService _liveLinkListenerService;

    public UnattendedInstallationController(
        InstallationRepository installationRepository,
        ILogger<UnattendedInstallationController> logger,
        IUnattendedInstallationService unattendedInstallationService,
        LiveLinkListenerService liveLinkListenerService
    )
    {
        _installationRepository = installationRepository;
        _logger = logger;
        _unattendedInstallationService = unattendedInstallationService;
        _liveLinkListenerService = liveLinkListenerService;
    }

    [HttpPost]
    [Route(":activate")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    public async Task<IActionResult> ActivateInstallation(
        [FromBody] string activationCode,
        CancellationToken cancellationToken
    )
    {
        _logger.LogInformation(
            "Handling request for activating installation using activation code."
        );

        try
        {
            // The same Guid is sent in the activation request and, encoded, saved locally below.
            var req = new ActivateUnattendedInstallationDto()
            {
                ActivationCode = activationCode,
                InstallationName = _installationRepository.GetComputerHostname(),
                Password = Guid.NewGuid()
            };
            ActivateUnattendedInstallationResult res = await _unattendedInstallationService
                .ActivateInstallation(
                    req,
                    cancellationToken
                );

            // The Guid's default 36-character text form gives 36 UTF-8 bytes, which Base64 encodes
            // to exactly 48 characters with no padding.
            byte[] passwordBytes = Encoding.UTF8.GetBytes(req.Password.ToString());
            await _installationRepository.SetInstallation( new LanvoTec.Client.API.Infrastructure.Entities.Installation
                {
                    Identity = res.Username.ToString(),
                    Name = res.Name,
                    Password = Convert.ToBase64String(passwordBytes),
                    InstallationId = res.InstallationId
                }
            );
            // Runs after SetInstallation completes, so the reconnect happens once the new
            // credentials are stored.
            _liveLinkListenerService.Reconnect();

            return Ok(res);
        }
        catch (UnattendedActivationException ex)
        {
            // Only UnattendedActivationException becomes 400 with its message; other exceptions,
            // including any from saving, propagate out.
            return BadRequest(ex.Message);
        }
    }
}
