/*
 * Contract that activates an installation from a request DTO and returns its result, cancellably;
 * UnattendedInstallationController turns an UnattendedActivationException from this call into 400.
 */
using LanvoTec.Client.API.Services.UnattendedInstallation.Dto;

namespace LanvoTec.Client.API.Services.UnattendedInstallation;

public interface IUnattendedInstallationService
{
    Task<ActivateUnattendedInstallationResult> ActivateInstallation(ActivateUnattendedInstallationDto request,
        CancellationToken cancellationToken);
}
