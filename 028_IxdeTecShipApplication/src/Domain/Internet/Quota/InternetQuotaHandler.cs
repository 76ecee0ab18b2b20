/*
 * Reads one carrier's internet quota terms for a user and works out the current quota period.
 * GetQuotaInfo first asks the database for the price item that applies today. If there is none, it
 * returns an empty quota. Otherwise it loads that item's terms and passes the period type to
 * GetPeriodDetails, which builds the period window. IsTopUpAllowed is a static rule that reads no
 * database and is shared with other handlers.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using IxdeTec.Ship.Application.Dtos.Internet.Quota;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;

namespace IxdeTec.Ship.Application.Domain.Internet.Quota;

public class InternetQuotaHandler : BaseHandler
{
    public InternetQuotaHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    /// <summary>
    /// The database works out the start of the current period from the UTC date. The end is found
    /// here by adding one month (type 1), seven days (type 2) or one day (type 3). Any other type,
    /// null included, gives a window where start equals end.
    /// </summary>
    private async Task<PeriodDetailsDto> GetPeriodDetails(int? periodType)
    {
        string sql = @"SELECT get_start_of_period(get_utc_date(), :periodType) StartTime FROM dual";

        DateTime periodStart = await _dbConnection.QueryFirstOrDefaultAsync<DateTime>(sql,
            new { periodType = periodType });

        DateTime periodEnd = periodType switch
        {
            1 => periodStart.AddMonths(1),
            2 => periodStart.AddDays(7),
            3 => periodStart.AddDays(1),
            _ => periodStart
        };

        PeriodDetailsDto period = new PeriodDetailsDto
        {
            CurrentTime = DateTime.UtcNow,
            PeriodStart = periodStart,
            PeriodEnd = periodEnd,
        };

        return period;
    }

    public async Task<QuotaCarrierDto> GetQuotaInfo(long userId, long carrierId)
    {
        // The UTC timestamp is cut to a whole day before the lookup. A result of 0 means the
        // carrier has no price item for this user on that day.
        string priceSql = @"SELECT get_price_item(:carrierId, :userId,
                    TO_DATE(TO_CHAR(SYS_EXTRACT_UTC(SYSTIMESTAMP), 'DD.MM.YYYY'), 'DD.MM.YYYY'), 1) AS PriceItem
                FROM dual";

        long priceItem = await _dbConnection.QueryFirstAsync<long>(priceSql,
            new { carrierId, userId });

        // With no price item, the period type is null, so PeriodStart and PeriodEnd are the same
        // instant and top-up is off.
        if (priceItem == 0)
        {
            return new QuotaCarrierDto
            {
                CarrierId = carrierId,
                FreeQuota = 0,
                PeriodName = null,
                PeriodDetails = await GetPeriodDetails(null),
                TopUpAllowed = false,
                TopUpPrice = 0
            };
        }

        // SpeedCapKbps turns bytes per second into kilobits per second; for example, 125000 B/s
        // gives 125000 * 8 / 1000 = 1000 kbps.
        string sql = @"SELECT qpi.qpi_price AS TopUpPrice,
                    ROUND(getperiodallowance(NVL(qpi.QPI_FREEALLOWANCE, 0), qpi.qpe_quotaperiodid), 2) AS FreeQuota,
                    qpi.QPI_ALLOWBUYINGMORE AS PurchaseAllowed,
                    qpe.qpe_quotaperiodid AS PeriodType,
                    qpe.qpe_periodname AS PeriodName,
                    qpi.qpi_maxbandwidthbytespersec * 8 / 1000 as SpeedCapKbps
                FROM dv_quotapriceitem qpi
                JOIN DV_QUOTAPERIOD qpe ON qpi.qpe_quotaperiodid = qpe.qpe_quotaperiodid
                WHERE qpi.QPI_QUOTAPRICEITEMID = :priceItem";

        var quota = await _dbConnection.QueryFirstOrDefaultAsync<dynamic>(sql, new
        {
            priceItem
        });

        // The dynamic row's members are read with upper-case names, as Oracle reports unquoted
        // aliases. If no row is found, every member reads as null.
        int? periodType = (int?)quota?.PERIODTYPE;

        PeriodDetailsDto period = await GetPeriodDetails(periodType);
        // Top-up is allowed only when the flag is exactly 1; a null flag or a missing row gives
        // false.
        bool isPurchaseAllowed = ((int?)quota?.PURCHASEALLOWED) == 1;

        return new QuotaCarrierDto
        {
            CarrierId = carrierId,
            FreeQuota = (double?)quota?.FREEQUOTA ?? 0,
            PeriodName = (string?)quota?.PERIODNAME,
            PeriodDetails = period,
            TopUpAllowed = isPurchaseAllowed,
            TopUpPrice = (double?)quota?.TOPUPPRICE ?? 0,
            SpeedCapKbps = (int?)quota?.SPEEDCAPKBPS ?? -1
        };
    }
    
    /// <summary>
    /// A user who is not on hire never gets a top-up. With no date, or before it, the answer is
    /// true. On or after the date, top-up returns only in a later calendar month. For example, with
    /// a date of 10 March, 20 March gives false and 1 April gives true.
    /// </summary>
    public static bool IsTopUpAllowed(bool isHireActive, DateTime? disableTopUpAfter)
    {
        DateTime timestamp = DateTime.UtcNow;

        if (!isHireActive)
        {
            return false;
        }
        
        if ( disableTopUpAfter != null && !(timestamp < disableTopUpAfter.Value))
        {
            return new DateTime(timestamp.Year, timestamp.Month, 1) >
                   new DateTime(disableTopUpAfter.Value.Year, disableTopUpAfter.Value.Month, 1);
        }

        return true;
    }
}
