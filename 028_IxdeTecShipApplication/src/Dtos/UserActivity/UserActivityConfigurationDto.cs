/*
 * Holds the single switch that turns user activity auditing on or off.
 */
namespace IxdeTec.Ship.Application.Dtos.UserActivity;

public class UserActivityConfigurationDto
{
    public Boolean UserActivityAuditEnabled { get; set; }
}
