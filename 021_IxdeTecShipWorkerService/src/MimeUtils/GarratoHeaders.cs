/*
 * Defines four constant strings for Garrato-prefixed header names: recipients, sender, message ID
 * and vessel name.
 */
namespace IxdeTec.Ship.Worker.Service.MimeUtils;

public class GarratoHeaders
{
    public const string GarratoRecipients = "Garrato-Recipients";
    public const string GarratoFrom = "Garrato-From";
    public const string GarratoMessageId = "Garrato-MessageID";
    public const string GarratoVesselName = "Garrato-Vesselname";
}
