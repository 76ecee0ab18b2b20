/*
 * JSON body posted to shore reporting a failed Link integration.
 */
namespace IxdeTec.Ship.Worker.Service.Services.LinkIntegration;

public record LinkIntegrationFailureReportDto(
    long VesselId,
    string SerialId,
    string ErrorText);
