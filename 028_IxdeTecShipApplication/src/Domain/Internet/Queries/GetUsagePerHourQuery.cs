/*
 * Answers a MediatR request for the last day of DV_TRAFFIC traffic, grouped by hour and carrier
 * description, mapping the first row of the time-ordered result onto InternetDto, or null when
 * there is none.
 */
using IxdeTec.Ship.Application.Dtos.Internet;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Internet.Queries
{
    public class GetUsagePerHourQuery : IRequest<InternetDto>
    {
    }

    public class GetUsagePerHourQueryHandler : BaseHandler, IRequestHandler<GetUsagePerHourQuery, InternetDto>
    {
        public GetUsagePerHourQueryHandler(DbConnection dbConnection) : base(dbConnection) { }

        public Task<InternetDto> Handle(GetUsagePerHourQuery query, CancellationToken cancellationToken)
        {
            // Subtracting 1 from an Oracle date removes one day, so at 14:30 the cutoff is
            // yesterday 14:30: yesterday's 14:00 bucket is dropped and its 15:00 bucket is the
            // earliest kept.
            string sqlString = @"select
                         TRUNC(tra.tra_from,'HH') datetime, 
                         sum(tra.tra_bytesfromvessel) bytesfrom, 
                         sum(tra.tra_bytestovessel) bytesto,
                         cvc.cvc_description Method
                         from DV_TRAFFIC tra 
                         left join dv_carriervesselconf cvc on cvc.cvc_carriervesselid = tra.CVC_CARRIERVESSELID 
                         where TRUNC(tra_from, 'HH') > get_utc_date() - 1 
                         group by  
                         TRUNC(tra.tra_from,'HH'), 
                         cvc.cvc_description
                         order by datetime";

            var internetUsage = _dbConnection.QueryFirstOrDefaultAsync<InternetDto>(sqlString);

            return internetUsage;
        }
    }
}
