/*
 * Fetches the permission carriers asynchronously as a sequence of PermissionCarrier, with
 * cancellation.
 */
using IxdeTec.Transmission.Client.DomainEntities.Mail;

namespace IxdeTec.Transmission.Client.Services.ShipInternal.MailService;

public interface IMailService
{
    Task<IEnumerable<PermissionCarrier>> GetPermissionCarrierAsync(CancellationToken cancellationToken);
}
