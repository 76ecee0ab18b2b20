/*
 * Pending mail state, where zero means still pending and one means failed.
 */
namespace IxdeTec.Ship.Worker.Service.Entities.Mail;

public enum PendingMailStatus
{
    Pending = 0,
    Failed = 1
}
