/*
 * Adds a file name to the members inherited from UnparsedMailDto.
 */
namespace IxdeTec.Ship.Application.Dtos.Mail.FromShip;

public class RejectApprovalDto : UnparsedMailDto
{
    public string Filename { get; set; } = null!;
}
