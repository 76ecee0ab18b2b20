/*
 * Sums a user's traffic over four windows: since the month start, the week start, the day start
 * and the current hour. All four windows are taken from the database clock and end at the start of
 * the next database day. The carrier is chosen first. Each window is then one call to
 * IP_USAGE_TOTAL, and the calls run one after another.
 */
using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.Application.Dtos.Internet.Traffic;
using MediatR;
using System.Data.Common;
using Dapper;

namespace IxdeTec.Ship.Application.Domain.Internet.Traffic.Queries
{
    public class GetMegabyteUsageQuery : IRequest<(MegabyteUsageDto result, ErrorResult errorResult)>
    {
        public long UserId { get; set; }
        public long? MethodId { get; set; }
        public string IpAddress { get; set; }
    }
}

namespace IxdeTec.Ship.Application.Domain.Internet.Traffic.Queries
{
    /// <summary>
    /// The user's megabytes on one carrier (MethodId, else the carrier of the user's login from
    /// IpAddress, else every carrier) this month, week, day and hour, by the database's clock.
    /// </summary>
    public class GetMegabyteUsageHandler : BaseHandler, IRequestHandler<GetMegabyteUsageQuery, (MegabyteUsageDto result, ErrorResult errorResult)>
    {
        public GetMegabyteUsageHandler(DbConnection dbConnection) : base(dbConnection) { }

        public async Task<(MegabyteUsageDto result, ErrorResult errorResult)> Handle(GetMegabyteUsageQuery query, CancellationToken cancellationToken)
        {
            var carrierId = query.MethodId;
            if (carrierId == null && query.IpAddress != null)
            {
                var login = await new Login.LoginHandler(_dbConnection).GetActiveLogin(query.IpAddress);
                // A login that belongs to another user, or no login at all, leaves carrierId null.
                if (login?.UserId == query.UserId)
                    carrierId = login.CarrierVesselId;
            }

            var windows = await UsageWindows.FromDatabaseClock(_dbConnection, cancellationToken);
            // Every window shares this end, so each total runs through the end of today.
            var until = windows.DayStart.AddDays(1);
            Task<double> Usage(DateTime from) => _dbConnection.QueryFirstOrDefaultAsync<double>(
                "SELECT IP_USAGE_TOTAL(:userId, :carrierId, :fromDate, :toDate) FROM DUAL",
                new { userId = query.UserId, carrierId, fromDate = from, toDate = until });

            return ErrorResult.Success(new MegabyteUsageDto
            {
                CarrierId = carrierId ?? 0,
                UsageInfo = new MegabyteUsageInfo
                {
                    Month = await Usage(windows.MonthStart),
                    Week = await Usage(windows.WeekStart),
                    Day = await Usage(windows.DayStart),
                    Hour = await Usage(windows.Now.Date.AddHours(windows.Now.Hour)),
                },
            });
        }
    }
}
