/*
 * Builds a user's quota overview in two steps. First, one company settings row supplies the
 * currency, purchase limits and logout behaviour, and database functions add per-user enablement
 * flags. Then the inherited device-limit lookup fills in the maximum number of devices.
 */
using IxdeTec.Ship.Application.Dtos.Internet.Quota;
using Dapper;
using MediatR;
using System;
using System.Data.Common;
using System.Threading.Tasks;

namespace IxdeTec.Ship.Application.Domain.Internet.Quota.Queries
{
	public class GetOverviewQuery : IRequest<OverviewDto>
	{
		public long UserId { get; set; }
	}

	public class GetOverviewHandler : Infrastructure.BaseHandler, IRequestHandler<GetOverviewQuery, OverviewDto>
	{
        public GetOverviewHandler(DbConnection dbConnection) : base(dbConnection) { }

		public async Task<OverviewDto> Handle(GetOverviewQuery query, CancellationToken cancellationToken)
		{
			OverviewDto overview = await GetOverview(query.UserId);
            overview.MaxNumberOfDevices = await GetMaxNumberOfDevices(query.UserId);
			return overview;
		}

		private Task<OverviewDto> GetOverview(long userId)
		{
			var sql = @"SELECT dc.COM_QUOTACURRENCY QuotaCurrency,
                               dc.COM_QUOTAMAXPERMONTH MaxQuotaPurchase,
                               dc.COM_QUOTAMINIMUMBUY MinTransaction,
                               IS_MBQUOTA_ENABLEDFORUSER(:userId) MBQuotaEnabled,
                               IS_TIMEQUOTA_ENABLEDFORUSER(:userId) TimeQuotaEnabled,
                               dc.COM_CLOSEWINLOGOUTIP LogoutOnBrowserWindowClose
                        FROM DV_COMPANY dc";

			// The company table is read without a filter, and only its first row is mapped. The
			// single userId parameter feeds both enablement function calls.
			return _dbConnection.QueryFirstOrDefaultAsync<OverviewDto>(sql, new { userId = userId });
		}
	}
}
