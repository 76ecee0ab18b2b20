/*
 * Mutable holder of three nullable strings: Type, Arch and Description.
 */
namespace LanvoTec.Client.API.Controllers.v1.Dto;

public class OsInformationDto
{
    public string? Type { get; set; }
    public string? Arch { get; set; }
    public string? Description { get; set; }
}
