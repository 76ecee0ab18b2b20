/*
 * Request body carrying the vessel id and serial used to generate an activation code.
 */
namespace IxdeTec.Transmission.Client.Services.LanvoTec.Dto;

public record GenerateActivationCodeForLiveLinkRequestDto
{
    public long VesselId { get; set; }

    public string SerialId { get; set; }
}
