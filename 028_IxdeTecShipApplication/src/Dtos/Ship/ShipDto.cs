/*
 * Describes a ship installation: name, version, serial, IMO number, Windows edition, architecture
 * and installation date.
 */
namespace IxdeTec.Ship.Application.Dtos.Ship;

public class ShipDto
{
    public long Id { get; set; }
    /// <summary>
    /// Each string property starts as an empty string instead of null.
    /// </summary>
    public string Name { get; set; } = String.Empty;
    public string Version { get; set; } = String.Empty;
    public string Serial { get; set; } = String.Empty;
    public string ImoNumber { get; set; } = String.Empty;
    public string WindowsEdition { get; set; } = String.Empty;
    public string Architecture { get; set; } = String.Empty;
    public DateTime InstallationDate { get; set; }
}
