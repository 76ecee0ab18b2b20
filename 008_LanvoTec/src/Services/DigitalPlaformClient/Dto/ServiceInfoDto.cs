/*
 * Read from service/info/{serviceName}; unlike UpdateServiceInfoDto it also carries LastUpdated.
 */
namespace LanvoTec.Services.DigitalPlaformClient.Dto;

public class ServiceInfoDto
{
    public string ServiceName { get; set; }
    public string Version { get; set; }
    public string AssemblyProductVersion { get; set; }

    public DateTime LastUpdated { get; set; }
}
