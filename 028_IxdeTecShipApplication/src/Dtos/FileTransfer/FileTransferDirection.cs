/*
 * Gives a file transfer's direction; with no explicit values, FromShip is 0 and ToShip is 1.
 */
namespace IxdeTec.Ship.Application.Dtos.FileTransfer;

public enum FileTransferDirection
{
    FromShip,
    ToShip
}
