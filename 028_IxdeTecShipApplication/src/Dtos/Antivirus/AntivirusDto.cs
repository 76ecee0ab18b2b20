/*
 * Describes an antivirus install: whether it exists, its name and its location.
 */
namespace IxdeTec.Ship.Application.Dtos.Antivirus;

public class AntivirusDto
{
    public string? AntivirusLocation { get; set; }
    public bool AntivirusExists { get; set; }
    public string? AntivirusName { get; set; }
}
