/*
 * Adds host, MAC address and description to a login. These strings start empty rather than null.
 */
namespace IxdeTec.Ship.Application.Dtos.Internet.Login;
public class InternetLoginDetailsDto: InternetLoginDto
{
    public string Hostname { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsThisDevice { get; set; }
}
