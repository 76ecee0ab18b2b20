/*
 * Prepares the local Link installation and returns its installation id, or null when Link's
 * service information is unavailable or its version is too old. Handle first checks the Link
 * service version; below MinimalLinkVersion it triggers an update and still returns null.
 * Otherwise it tries to activate Link with an activation code kept in LinkActivationCodeCache
 * across calls. It then asks Link for its unattended installation id whether or not activation
 * succeeded. Failures that need attention are sent as ReportLinkIntegrationFailureCommand through
 * the dispatcher.
 */
using IxdeTec.Ship.Common.Mediation;
using IxdeTec.Ship.Worker.Service.Domain.LinkIntegration.Queries;
using IxdeTec.Ship.Worker.Service.Services.LinkIntegration;
using LanvoTec.Services.DigitalPlaformClient;
using LanvoTec.Services.DigitalPlaformClient.Dto;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Worker.Service.Domain.LinkIntegration.Commands;

public class SetUpLinkCommandHandler(
    IDispatcher _dispatcher,
    ILanvoTecClientService _linkClient,
    ILinkWindowsProcessManager _linkProcessManager,
    IClientPublicApiService _clientPublicApiService,
    LinkActivationCodeCache _activationCodeCache,
    ILogger<SetUpLinkCommandHandler> _logger
) : IRequestHandler<SetUpLinkCommand, Guid?>
{
    /// <summary>
    /// The lowest Link version the Worker Service will work with.
    /// </summary>
    public static readonly Version MinimalLinkVersion = new(14, 0);
    private const string LinkServiceName = "LanvoTec";

    public async Task<Guid?> Handle(SetUpLinkCommand request, CancellationToken cancellationToken)
    {
        if (!await IsLinkUpToDate(cancellationToken))
        {
            return null;
        }

        // ActivateLink catches rejection and HTTP errors itself, so the installation lookup below
        // runs even when activation did not happen.
        await ActivateLink(cancellationToken);

        var installation = await _linkClient.GetUnattendedInstallation(cancellationToken);

        _logger.LogInformation(
            "[{Service}] LinkInstallationId: {LinkInstallationId}",
            "SetUpLinkCommandHandler",
            installation.InstallationId
        );

        return installation.InstallationId;
    }

    private async Task<bool> IsLinkUpToDate(CancellationToken cancellationToken)
    {
        var serviceInfo = await _linkClient.GetServiceInformation(LinkServiceName, cancellationToken);

        if (!serviceInfo.IsSuccessful)
        {
            _logger.LogInformation(
                "[{Service}] Link service information is not available, StatusCode: {StatusCode}",
                "SetUpLinkCommandHandler",
                (int)serviceInfo.Error
            );

            return false;
        }

        // For example, "14.0.3" compares as at least 14.0 and passes, while "13.9" falls through
        // to the update.
        var linkVersion = new Version(serviceInfo.Value.Version);

        if (linkVersion >= MinimalLinkVersion)
        {
            return true;
        }

        _logger.LogInformation(
            "[{Service}] Link {LinkVersion} is older than {MinimalLinkVersion}, updating it",
            "SetUpLinkCommandHandler",
            linkVersion,
            MinimalLinkVersion
        );

        var result = await _linkProcessManager.UpdateLinkAsync(cancellationToken);
        await ReportIfFailed(result, cancellationToken);

        // False is returned even after a successful update, so this call to Handle yields null
        // rather than using the updated Link.
        return false;
    }

    private async Task ActivateLink(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[{Service}] Activating Link", "SetUpLinkCommandHandler");

        // Without a code there is nothing to activate; GetActivationCode returns null when the
        // platform gave no code.
        if (await GetActivationCode(cancellationToken) is not { } activationCode)
        {
            return;
        }

        try
        {
            var result = await _linkClient.ActivateUnattendedInstallation(activationCode, cancellationToken);

            // The code is cleared once it has been used or rejected, so the next run requests a
            // fresh one; on HttpRequestException it stays cached and is retried.
            _activationCodeCache.ActivationCode = null;

            _logger.LogInformation(
                "[{Service}] Activated Link, LinkInstallationId: {LinkInstallationId}",
                "SetUpLinkCommandHandler",
                result.InstallationId
            );
        }
        catch (ArgumentException exception)
        {
            _activationCodeCache.ActivationCode = null;

            _logger.LogWarning(
                "[{Service}] Link rejected the activation, Message: {Message}",
                "SetUpLinkCommandHandler",
                exception.Message
            );

            // Only a rejection is reported as an integration failure; a transport failure just
            // logs a warning.
            await _dispatcher.Send(
                new ReportLinkIntegrationFailureCommand($"Activating Link failed: {exception.Message}"),
                cancellationToken
            );
        }
        catch (HttpRequestException exception)
        {
            _logger.LogWarning(
                "[{Service}] Activating Link failed, Message: {Message}",
                "SetUpLinkCommandHandler",
                exception.Message
            );
        }
    }

    /// <summary>
    /// Returns the cached activation code, or generates and caches a new one
    /// </summary>
    private async Task<string?> GetActivationCode(CancellationToken cancellationToken)
    {
        if (_activationCodeCache.ActivationCode is { } cachedActivationCode)
        {
            return cachedActivationCode;
        }

        var vesselSerial = await _dispatcher.Send(new GetVesselSerialQuery(), cancellationToken);

        var request = new GenerateActivationCodeRequestDto(vesselSerial.VesselId, vesselSerial.Serial);
        var result = await _clientPublicApiService.GenerateActivationCodeAsync(request, cancellationToken);

        // A rejection is reported, but whatever ActivationCode came back is still cached and
        // returned; if it is null, ActivateLink stops there.
        if (result.Rejection is not null)
        {
            await _dispatcher.Send(new ReportLinkIntegrationFailureCommand(result.Rejection), cancellationToken);
        }

        _activationCodeCache.ActivationCode = result.ActivationCode;

        return result.ActivationCode;
    }

    private async Task ReportIfFailed(LinkProcessResult result, CancellationToken cancellationToken)
    {
        // A missing error text falls back to "Link failed" so the report always carries a message.
        if (!result.Succeeded)
        {
            await _dispatcher.Send(
                new ReportLinkIntegrationFailureCommand(result.Error ?? "Link failed"),
                cancellationToken
            );
        }
    }
}
