/*
 * Carries a link-integration status and error text. Success is one shared instance with Success
 * status and null error text.
 */
using IxdeTec.Ship.Worker.Service.Entities.LinkIntegration;

namespace IxdeTec.Ship.Worker.Service.Services.LinkIntegration
{
    public record LinkIntegrationReportDto(LinkIntegrationStatus Status, string ErrorText)
    {
        public static LinkIntegrationReportDto Success { get; } =
            new LinkIntegrationReportDto(LinkIntegrationStatus.Success, null);
    }
}
