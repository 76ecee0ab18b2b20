/*
 * Gives the permission level for webmail, the company address book and the ship address book.
 */
using IxdeTec.Ship.Application.Dtos.Account;

namespace IxdeTec.Ship.Application.Dtos.Webmail;

public class WebmailPermissionsDto
{
    public PermissionLevel Webmail { get; set; }
    public PermissionLevel CompanyAddressBook { get; set; }
    public PermissionLevel ShipAddressBook { get; set; }
}
