/*
 * Decides asynchronously whether a MailFile passes a filter, returning true when it does.
 */
using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;

namespace IxdeTec.Transmission.Client.Services.Transmission.Services;

public interface IFilterService
{
    Task<bool> PassesFilter(MailFile mailFile, CancellationToken cancellationToken);
}
