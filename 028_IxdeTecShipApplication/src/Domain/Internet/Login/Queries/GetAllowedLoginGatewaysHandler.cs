/*
 * Lists the carrier configurations a user may log in through. These are configurations with a row
 * status below 2 on active equipment, for which GET_PRICE_ITEM finds a price item for the user
 * (non-zero). Each gateway then gets its quota fields from GetQuotaInfo of the base quota handler.
 * That makes one query plus one quota lookup per gateway, run one after another on the same
 * connection.
 */
using System.Data.Common;
using Dapper;
using IxdeTec.Ship.Application.Domain.Internet.Quota;
using IxdeTec.Ship.Application.Dtos.Internet.Login;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Internet.Login.Queries;

/// <summary>
/// The gateways (carriers of the ship's equipment) a user may log in to the Internet through: those
/// with an Internet price item for the user's groups, in priority order, with its quota terms.
/// </summary>
public class GetAllowedLoginGatewaysHandler(DbConnection dbConnection) : InternetQuotaHandler(dbConnection),
    IRequestHandler<GetAllowedLoginGatewaysQuery, IEnumerable<InternetAllowedGatewayDto>>
{
    public async Task<IEnumerable<InternetAllowedGatewayDto>> Handle(GetAllowedLoginGatewaysQuery query, CancellationToken cancellationToken)
    {
        // Rows with status 1 are still listed, with IsEnabled 0. Only status 0 gives IsEnabled 1.
        var sql = @"SELECT cvc.CVC_CARRIERVESSELID Id,
                           cvc.CVC_DESCRIPTION Name,
                           dc.CAT_CARRIERNAME Carrier,
                           CASE WHEN NVL(cvc.CVC_ROWSTATUS, 0) = 0 THEN 1 ELSE 0 END IsEnabled,
                           NVL(cvc.CVC_PRIORITY, 0) Priority
                    FROM DV_CARRIERVESSELCONF cvc
                    JOIN DV_VESSELEQUIPMENT veq ON veq.VEQ_VESSELEQUIPMENTID = cvc.VEQ_VESSELEQUIPMENTID
                    JOIN DV_CARRIER dc ON dc.CAT_CARRIERID = veq.CAT_CARRIERID
                    WHERE NVL(cvc.CVC_ROWSTATUS, 0) < 2 AND NVL(veq.VEQ_ROWSTATUS, 0) = 0
                      AND GET_PRICE_ITEM(cvc.CVC_CARRIERVESSELID, :userId, GET_UTC_DATE(), 1) <> 0
                    ORDER BY cvc.CVC_PRIORITY";
        var gateways = (await _dbConnection.QueryAsync<InternetAllowedGatewayDto>(sql, new { userId = query.User.Id })).ToList();

        foreach (var gateway in gateways)
        {
            var quota = await GetQuotaInfo(query.User.Id, gateway.Id);
            gateway.FreeQuota = quota.FreeQuota;
            gateway.TopUpAllowed = quota.TopUpAllowed;
            gateway.TopUpPrice = quota.TopUpPrice;
            // The quota's speed cap in kbps becomes the gateway's speed hint.
            gateway.MaxSpeedHintKbps = quota.SpeedCapKbps;
        }

        return gateways;
    }
}
