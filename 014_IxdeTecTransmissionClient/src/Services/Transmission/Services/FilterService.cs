/*
 * Decides whether a mail file may be transmitted. It fetches the current carrier and the
 * permission carriers, passes both with the file to MailSieve.PassesFilter, and returns that
 * verdict unchanged.
 */
using IxdeTec.Transmission.Client.DomainEntities.ShipInternal;
using IxdeTec.Transmission.Client.DomainEntities.TransmissionDomain;
using IxdeTec.Transmission.Client.Services.MailSieve;
using IxdeTec.Transmission.Client.Services.ShipInternal.CarrierService;
using IxdeTec.Transmission.Client.Services.ShipInternal.MailService;

namespace IxdeTec.Transmission.Client.Services.Transmission.Services;

public class FilterService : IFilterService
{
    private readonly ICarrierService _carrierService;
    private readonly IMailService _mailService;

    public FilterService(ICarrierService carrierService, IMailService mailService)
    {
        _carrierService = carrierService;
        _mailService = mailService;
    }


    public async Task<bool> PassesFilter(MailFile mailFile, CancellationToken cancellationToken)
    {
        var carrier = await _carrierService.GetCurrentCarrierAsync();
        var permissionCarriers = await _mailService.GetPermissionCarrierAsync(cancellationToken);

        // The literal true goes to the sieve on every call; only the permission lookup receives
        // the cancellation token, and the carrier lookup does not.
        var passPermissions = MailSieve.MailSieve.PassesFilter(mailFile, true, carrier, permissionCarriers);

        return passPermissions;
    }
}
