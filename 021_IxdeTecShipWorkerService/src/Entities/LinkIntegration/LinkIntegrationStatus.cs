/*
 * Two-valued outcome of a link integration, with failure stored as zero.
 */
namespace IxdeTec.Ship.Worker.Service.Entities.LinkIntegration;

public enum LinkIntegrationStatus
{
    Failure = 0,
    Success = 1
}
