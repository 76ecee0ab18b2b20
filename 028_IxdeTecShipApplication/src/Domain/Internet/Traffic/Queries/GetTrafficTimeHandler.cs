/*
 * Reports the user's time allowance and time spent today in seconds, but only when time quota is
 * enabled for that user. The allowance and time spent are read in minutes through helpers the
 * handler calls. They are converted to seconds, and the time spent is capped at the allowance
 * unless the allowance is unlimited.
 */
using IxdeTec.Ship.Application.Dtos.Internet.Traffic;
using IxdeTec.Ship.Application.Infrastructure;
using MediatR;
using System;
using System.Data.Common;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.Application.Domain.Internet.Traffic.Queries
{

    public class GetTrafficTimeQuery : IRequest<(TrafficTimeDto, ErrorResult)> {


        public long UserId { get; set; }

    }


    public class GetTrafficTimeHandler : BaseHandler, IRequestHandler<GetTrafficTimeQuery, (TrafficTimeDto, ErrorResult)> {

        public GetTrafficTimeHandler(DbConnection dbConnection) : base(dbConnection) { }


        public async Task<(TrafficTimeDto, ErrorResult)> Handle(GetTrafficTimeQuery query, CancellationToken cancellationToken) {

            // Check if time quota is enabled
            if (!await TimeQuotaEnabled(query.UserId)) {
                // If the time quota is disabled, the request is refused before any time is read.
                return ErrorResult.Failure<TrafficTimeDto>(HttpStatusCode.BadRequest,
                    "Time quota is not enabled");
            }

            var timeAllowanceInMinutes = await GetTimeAllowance(query.UserId);
            // Convert minutes to seconds
            var timeAllowance = timeAllowanceInMinutes > 0 ? timeAllowanceInMinutes * 60 : -1; // -1 Value = Infinite time allowance


            var timeSpentInMinutes = await GetTimeSpentToday(query.UserId);

            // Convert minutes to seconds
            var timeSpent = timeSpentInMinutes * 60;

            // Make sure that the time spent doesnt go over max time allowance
            var timeSpentClipped = timeAllowance >= 0 && timeSpent > timeAllowance ? timeAllowance : timeSpent;

            return ErrorResult.Success(new TrafficTimeDto {
                TotalTimeSec = timeAllowance,
                SpentTimeSec = timeSpentClipped
            });
        }
    }
}
