/*
 * Read from the activation response, or assembled from separate InstallationInfo routes.
 */
namespace LanvoTec.Services.DigitalPlaformClient.Dto;

public class UnattendedInstallationDto
{
    public Guid InstallationId { get; set; }
    /// <summary>
    /// Stays Guid.Empty when the agent's identity text does not parse as a Guid.
    /// </summary>
    public Guid Username { get; set; }
    public string Name { get; set; }
}
