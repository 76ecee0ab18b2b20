/*
 * Declares async calls to a client public API that report link integration success or failure and
 * request activation codes.
 */
namespace IxdeTec.Ship.Worker.Service.Services.LinkIntegration;

public interface IClientPublicApiService
{
    Task<bool> ReportLinkIntegrationAsync(LinkIntegrationReportDto report, CancellationToken cancellationToken);
    Task<bool> ReportLinkIntegrationFailureAsync(LinkIntegrationFailureReportDto report, CancellationToken cancellationToken);
    Task<ActivationCodeResult> GenerateActivationCodeAsync(GenerateActivationCodeRequestDto request, CancellationToken cancellationToken);
}
