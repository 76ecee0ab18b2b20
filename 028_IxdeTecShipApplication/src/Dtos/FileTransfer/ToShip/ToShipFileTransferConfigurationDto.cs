namespace IxdeTec.Ship.Application.Dtos.FileTransfer.ToShip;
/// <summary>
/// Adds an id, a ship id and an antivirus flag to the to-ship transfer settings.
/// </summary>
public class ToShipFileTransferConfigurationDto: CreateToShipFileTransferConfigurationDto
{
    public long Id { get; set; }
    public long ShipId { get; set; }
    public bool IsAntivirusApplication { get; set; }
}
