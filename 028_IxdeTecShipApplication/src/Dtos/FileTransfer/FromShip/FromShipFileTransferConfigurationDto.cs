namespace IxdeTec.Ship.Application.Dtos.FileTransfer.FromShip;
/// <summary>
/// Adds the stored id and the owning ship id to the from-ship transfer settings.
/// </summary>
public class FromShipFileTransferConfigurationDto : CreateFromShipFileTransferConfigurationDto
{
    public long Id { get; set; }
    public long ShipId { get; set; }
}
