/*
 * Contract for asynchronously reporting a provider, identified by Guid, with error text.
 */
namespace LanvoTec.Client.API.HostedServices.CarrierDetection.Services;

public interface ICarrierDetectionReporter
{
    Task ReportCarrier(Guid providerId, string errorText);
}
