/*
 * Carries one DV_LINKINTEGRATION row from the query, with Status kept as its stored integer.
 */
namespace IxdeTec.Ship.Application.Dtos.LinkIntegration
{
    public class LinkIntegrationDataDto 
    {
        public long Id { get; set; }
        public long VesselId { get; set; }
        public string LinkInstallationId { get; set; }
        public int Status { get; set; }
        public string ErrorText { get; set; }
    }
}
