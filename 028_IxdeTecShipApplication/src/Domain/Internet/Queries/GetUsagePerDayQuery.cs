/*
 * Answers a MediatR request for internet traffic grouped by day and by carrier description over a
 * window of days set in the query. The handler binds the day count to :days, and Dapper maps the
 * first row of the date-ordered result onto InternetDto, or returns null when no row falls in the
 * window.
 */
using IxdeTec.Ship.Application.Dtos.Internet;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Internet.Queries
{
    public class GetUsagePerDayQuery : IRequest<InternetDto>
    {
        public int GetUsageDays { get; set; }
    }

    public class GetUsagePerDayQueryHandler : BaseHandler, IRequestHandler<GetUsagePerDayQuery, InternetDto>
    {
        public GetUsagePerDayQueryHandler(DbConnection dbConnection) : base(dbConnection) { }

        public Task<InternetDto> Handle(GetUsagePerDayQuery query, CancellationToken cancellationToken)
        {
            // A GetUsageDays of 0, which is what an unset int holds, becomes 30; other values pass
            // through, and a negative one moves the cutoff into the future so no day qualifies.
            int usageDays = query.GetUsageDays;
            if(query.GetUsageDays == 0)
            {
                usageDays = 30;
            }
  
            // Combines detailed rows from DV_TRAFFIC with summary rows from DV_TRAFFICSUM. UNION ALL
            // keeps both when a day/carrier total is the same in each. The strict ">" keeps only
            // days after today minus :days; with 30 that is the last 30 days including today.
            string sqlString = @"SELECT * FROM ( 
	             select 
	             ROUND((TRUNC(tra.tra_from,'DD')))
	             datetime,
	              sum(tra.tra_bytesfromvessel) bytesfrom, 
	              sum(tra.tra_bytestovessel) bytesto, 
	              cvc.cvc_description Method
	             from DV_TRAFFIC tra 
	             left join dv_carriervesselconf cvc on cvc.cvc_carriervesselid = tra.CVC_CARRIERVESSELID  
	             where TRUNC(tra.tra_from, 'DD') > (TRUNC(get_utc_date(), 'DD') - :days)
	             group by  
	              TRUNC(tra.tra_from,'DD'), 
	              cvc.cvc_description
	             UNION ALL
	             select  
	             ROUND((TRUNC(trs.trs_date,'DD'))) datetime,
	              sum(trs.trs_bytesfromvessel) bytesfrom,  
	              sum(trs.trs_bytestovessel) bytesto,  
	              cvc.cvc_description  Method
	             from DV_TRAFFICSUM trs  
	             left join dv_carriervesselconf cvc on cvc.cvc_carriervesselid = trs.CVC_CARRIERVESSELID  
	             where TRUNC(trs.trs_date, 'DD') > (TRUNC(get_utc_date(), 'DD') - :days)
	             group by   
	              TRUNC(trs.trs_date,'DD'),  
	              cvc.cvc_description 
	             ) 
	             order by datetime";

            // Both halves of the union use the same :days bind, so the two sources always cover
            // the same window of days.
            var internetUsage = _dbConnection.QueryFirstOrDefaultAsync<InternetDto>(sqlString, new { days = usageDays });

            return internetUsage;
        }
    }
}
