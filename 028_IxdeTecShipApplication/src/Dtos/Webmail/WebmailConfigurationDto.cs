/*
 * Bundles one vessel object and one company object into a single configuration.
 */
namespace IxdeTec.Ship.Application.Dtos.Webmail;

public class WebmailConfigurationDto
{
    public WebmailVesselDto Vessel { get; set; }
    public WebmailCompanyDto Company { get; set; }
}
