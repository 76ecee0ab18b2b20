/*
 * Reports, as a single flag, whether instant mode is turned on.
 */
namespace IxdeTec.Ship.Application.Dtos.ManualConnect;

public class InstantModeStatusDto
{
    public Boolean TurnedOn { get; set; }
}
