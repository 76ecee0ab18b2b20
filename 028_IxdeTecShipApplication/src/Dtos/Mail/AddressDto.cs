/*
 * Holds one mail address with an optional display name beside it.
 */
namespace IxdeTec.Ship.Application.Dtos.Mail;

public class AddressDto
{
    public String? Name { get; set; }
    public string Address { get; set; }
}
