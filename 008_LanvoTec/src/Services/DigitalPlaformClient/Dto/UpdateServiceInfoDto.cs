/*
 * Body PUT to service/info/ when a service reports its version.
 */
namespace LanvoTec.Services.DigitalPlaformClient.Dto;

public class UpdateServiceInfoDto
{
    public string ServiceName { get; set; }
    public string Version { get; set; }
    public string AssemblyProductVersion { get; set; }
}
