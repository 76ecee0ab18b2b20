/*
 * Mutable holder pairing a Name with an Arch, both declared non-nullable strings.
 */
namespace LanvoTec.Client.API.Controllers.v1.Dto;

public class ProcessInformationDto
{
    public string Name { get; set; }
    public string Arch { get; set; }
}
