/*
 * Lists active users whose hire covers today, ordered by name and paged in SQL. It can then narrow
 * them to a given set of IDs and adds month-to-date purchase totals and a top-up flag to each. The
 * company's monthly cap is read once, and each kept user then costs one purchase query and one
 * mediator request, run one after another.
 */
using IxdeTec.Ship.Application.Dtos.Internet.Quota;
using IxdeTec.Ship.Application.Dtos.Login;
using Dapper;
using MediatR;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace IxdeTec.Ship.Application.Domain.Internet.Quota.Queries
{
	/// <summary>
	/// Gets quota user details for all users, given the following parameters
	/// </summary>
	public class GetUsersThatCanPurchaseQuery : IRequest<IEnumerable<QuotaUserDto>>
	{
		/// <summary>
		/// An empty sequence means no filter. The value must not be null, because Any and Contains
		/// are called on it for every user.
		/// </summary>
		public IEnumerable<long> Users { get; set; }
		/// <summary>
		/// Which record index start reading from
		/// </summary>
		public int Offset { get; set; }
		/// <summary>
		/// How many records to retrieve starting from <see cref="Offset"/>
		/// </summary>
		public int MaxSize { get; set; }
	}

	public class GetUsersThatCanPurchaseHandler : Infrastructure.BaseHandler, IRequestHandler<GetUsersThatCanPurchaseQuery, IEnumerable<QuotaUserDto>>
	{
        private readonly IMediator _mediator;
        public GetUsersThatCanPurchaseHandler(DbConnection dbConnection, IMediator mediator) : base(dbConnection) { _mediator = mediator; }

		public async Task<IEnumerable<QuotaUserDto>> Handle(GetUsersThatCanPurchaseQuery query, CancellationToken cancellationToken)
		{
			var maxPurchase = await GetMaxPurchasePerMonth();

			var users = await GetUsersThatCanPurchase(query.Offset, query.MaxSize);
			var result = new List<QuotaUserDto>();
			foreach (var user in users)
			{
				// The ID filter runs after paging, so a page can hold fewer than MaxSize users.
				if (!query.Users.Any() || query.Users.Contains(user.Id))
				{
					(var Purchased, var Balance) = await GetPurchasedInfo(user.Id);

					// The top-up decision comes from the mediator's GetDisableTopUpAfterDate
					// request, sent once per kept user.
					var isTopUpAllowed = await _mediator.Send(new GetDisableTopUpAfterDate { UserId = user.Id });
					// When the company has no cap, both the maximum purchase and the remainder are
					// reported as -1.
					result.Add(new QuotaUserDto
					{
						UserId = user.Id,
						Name = user.Username,
						Email = user.Email,
						MaxQuotaPurchase = maxPurchase.GetValueOrDefault(-1),
						RemainingThisMonth = maxPurchase.HasValue ? maxPurchase.Value - Purchased : -1,
						PurchasedThisMonth = Purchased,
						CurrentBalance = Balance,
						IsTopUpAllowed = isTopUpAllowed.IsTopUpAllowed
					});
				}
			}

			return result;
		}

		private Task<(double Purchased, double Balance)> GetPurchasedInfo(long userId)
		{
			var now = DateTime.UtcNow;
			// Purchases only have a lower bound here: the first day of the current UTC month.
			var startDate = new DateTime(now.Year, now.Month, 1);
			var sql = @"SELECT NVL(SUM(dtd.TAD_PRICE), 0),
                               NVL(SUM(dtd.TAD_INVOICEPRICE), 0)
                        FROM DV_TRANSACTION dt
                        INNER JOIN DV_TRANSACTIONDETAIL dtd ON dt.TAC_TRANSACTIONID = dtd.TAC_TRANSACTIONID
                        WHERE dtd.TAT_TRANSACTIONTYPEID IN (2, 3)
                              AND dt.TAC_DATE >= :startDate
                              AND dt.USR_USERID = :userId";
			// Dapper maps the two unnamed columns by position into the tuple. NVL makes both
			// values 0 when nothing was bought.
			return _dbConnection.QueryFirstOrDefaultAsync<(double Purchased, double Balance)>(sql, new { userId, startDate });
		}

		/// <summary>
		/// Hire dates are compared by calendar day against get_utc_date. A user with several hire
		/// rows covering today gets one numbered row for each of them.
		/// </summary>
		private Task<IEnumerable<UserDto>> GetUsersThatCanPurchase(int offset, int maxSize)
		{
			// Here the row number is computed with ROW_NUMBER over the name order, so the
			// numbering follows the name order.
			var sql = @"SELECT *
                        FROM (
                            SELECT du.USR_USERID Id,
                                   du.USR_NAME Username,
                                   du.USR_EMAIL Email,
                                   ROW_NUMBER() OVER (ORDER BY du.USR_NAME ASC) AS rownumber
                            FROM DV_HIRE dh
                            INNER JOIN DV_USER du ON dh.USR_USERID = du.USR_USERID
                            WHERE du.USR_ROWSTATUS = 0
                                  AND TRUNC(dh.HIR_FROM) <= TRUNC(get_utc_date())
                                  AND TRUNC(dh.HIR_TO) >= TRUNC(get_utc_date())
                            ORDER BY du.USR_NAME ASC)
                        WHERE rownumber > :offset";
			// For example, offset 0 with maxSize 25 keeps rows 1 to 25. A maxSize of 0 or less
			// returns every row after offset.
			if (maxSize > 0)
				sql += " AND rownumber <= :max";

			return _dbConnection.QueryAsync<UserDto>(sql, new { offset, max = offset + maxSize });
		}

		private Task<double?> GetMaxPurchasePerMonth()
		{
			var sql = "SELECT dc.COM_QUOTAMAXPERMONTH FROM DV_COMPANY dc";
			// Only the first company row is used, and null stands for no configured cap.
			return _dbConnection.QueryFirstOrDefaultAsync<double?>(sql);
		}
	}
}
