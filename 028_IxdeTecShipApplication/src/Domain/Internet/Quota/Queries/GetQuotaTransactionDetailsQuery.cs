/*
 * Builds a per-user quota ledger for a date range that defaults to the current UTC month. Handle
 * loads the company's monthly purchase cap, the users whose hire covers the range start or begins
 * inside the range, their grouped transaction totals, pending amounts when the range reaches
 * today, and the set of users with an active hire from the mediator. BuildQuotaUserDtos then
 * merges these per user into rounded DTOs. The user list is filtered before the IDs are taken, so
 * unless requested, deleted users are left out of every later lookup.
 */
using IxdeTec.Ship.Application.Domain.Hire.Queries;
using IxdeTec.Ship.Application.Dtos.Internet.Quota;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Internet.Quota.Queries
{
	/// <summary>
	/// Gets quota transaction detail for all users given the following parameters
	/// </summary>
	public class GetQuotaTransactionDetailsQuery : IRequest<IEnumerable<QuotaTransactionDetailsDto>>
	{
		/// <summary>
		/// Optional from date. This is for filtering the transactions for each user.
		/// If not specified, the default is the beginning of the month
		/// </summary>
		public DateTime? FromDate { get; set; }
		/// <summary>
		/// Optional to date. This is for filtering the transactions for each user.
		/// If not specified, the default is the end of the month
		/// </summary>
		public DateTime? ToDate { get; set; }
        /// <summary>
        /// When false, users with any row status other than 0 are dropped before the per-user
        /// queries run.
        /// </summary>
        public bool IncludeDeletedUsers { get; set; }
	}

	public class GetQuotaTransactionDetailsHandler(DbConnection dbConnection, IMediator mediator) : BaseHandler(dbConnection), IRequestHandler<GetQuotaTransactionDetailsQuery, IEnumerable<QuotaTransactionDetailsDto>>
	{
	private readonly IMediator _mediator = mediator;

	public async Task<IEnumerable<QuotaTransactionDetailsDto>> Handle(GetQuotaTransactionDetailsQuery query, CancellationToken cancellationToken)
	{
	    // Default date range: current month if not specified
	    var (startDate, endDate) = GetDefaultDateRange(query.FromDate, query.ToDate);

	    // If the query period includes/ends today, include pending transactions
	    var includePending = endDate >= DateTime.UtcNow.Date;

	    var maxPurchase = await GetMaxPurchasePerMonthAsync();
	    var users = await GetUsersWithBalanceAsync(startDate, endDate);
	    
	    // This must come before userIds is built so that the totals and pending queries only cover
	    // the users that will be reported.
	    if (!query.IncludeDeletedUsers)
	    	users = users.Where(u => u.Rowstatus == 0);

	    var userIds = users.Select(u => u.UserId).ToList();
	    // Users with no transactions in range are absent from this dictionary. The build step
	    // gives them a default QuotaDetailsDto, so every amount is zero.
	    var quotaDetailsDict = await GetQuotaDetailsForUsersAsync(userIds, startDate, endDate);
	    // With the default range the end is the first of next month, which is never before today,
	    // so pending amounts are fetched.
	    var pendingTransactionsDict = includePending ? await GetPendingTransactionsForUsersAsync(userIds) : new Dictionary<long, double>();
	    // A set gives each user in the build loop a cheap membership check against the active
	    // hires.
	    var activeHireUserIds = new HashSet<long>((await _mediator.Send(new GetActiveHireQuery(), cancellationToken)).Select(h => h.UserId));

	    // Build result
	    return BuildQuotaUserDtos(users, quotaDetailsDict, pendingTransactionsDict, maxPurchase, activeHireUserIds);
	}

	/// <summary>
	/// Yields one DTO per user lazily, so the rounding and balance arithmetic run only when the
	/// caller enumerates the result.
	/// </summary>
	private static IEnumerable<QuotaTransactionDetailsDto> BuildQuotaUserDtos(
	        IEnumerable<UserInfoAndBalanceDto> users,
	        Dictionary<long, QuotaDetailsDto> quotaDetailsDict,
	        Dictionary<long, double> pendingTransactionsDict,
	        double? maxPurchase,
	        HashSet<long> activeHireUserIds)
	    {
	        foreach (var user in users)
	        {
	            var quotaDetails = quotaDetailsDict.GetValueOrDefault(user.UserId, new QuotaDetailsDto());
	            var pending = pendingTransactionsDict.GetValueOrDefault(user.UserId, 0);
	            // Usage prices are summed as negative values, so negating them gives a positive
	            // spend. For example, MoneyUsed -12.5 with 2 pending gives 14.5.
	            var totalMoneySpent = quotaDetails.MoneyUsed * -1 + pending; // Expenses are negative
	            var balanceStartOfMonth = user.BalanceAtStartOfMonth();
	            var isHireActive = activeHireUserIds.Contains(user.UserId);
	            var isTopUpAllowed = InternetQuotaHandler.IsTopUpAllowed(isHireActive, user.DisableTopUpAfter);

	            // For example, a start-of-month balance of 20, 10 purchased and 14.5 spent give
	            // 15.5. A negative result is clamped to 0.
	            var currentBalance = Math.Round(balanceStartOfMonth + quotaDetails.Purchased - totalMoneySpent, 2);
	            if (currentBalance < 0) 
	                currentBalance = 0;

	            // When the company has no cap, both the maximum purchase and the remainder are
	            // reported as -1 rather than left empty.
	            yield return new QuotaTransactionDetailsDto
	            {
	                UserId = user.UserId,
	                Name = user.Username,
	                Email = user.Email,
	                IsUserDeleted = user.Rowstatus != 0,
	                MaxQuotaPurchase = Math.Round(maxPurchase.GetValueOrDefault(-1), 2),
	                RemainingThisMonth = Math.Round(maxPurchase.HasValue ? maxPurchase.Value - quotaDetails.Purchased : -1, 2),
	                PurchasedThisMonth = Math.Round(quotaDetails.Purchased, 2),
	                PurchasedPrice = Math.Round(quotaDetails.Balance, 2),
	                StartOfMonthBalance = Math.Round(balanceStartOfMonth, 2),
	                TotalMoneySpentInPeriod = Math.Round(totalMoneySpent, 2),
	                CurrentBalance = currentBalance,
	                IsTopUpAllowed = isTopUpAllowed,
	                IsHireActive = isHireActive
	            };
	        }
	    }

		// Helper methods
		private static (DateTime startDate, DateTime endDate) GetDefaultDateRange(DateTime? fromDate, DateTime? toDate)
		{
			var now = DateTime.UtcNow;
			// The month start comes from UTC, so near midnight it can differ from the local month.
			var startDate = fromDate ?? new DateTime(now.Year, now.Month, 1);
			// Without a ToDate the end is one month after the start and is used as an exclusive
			// bound. For example, a FromDate of 15 March gives an end of 15 April, not the end of
			// March.
			var endDate = toDate ?? startDate.AddMonths(1);
			return (startDate, endDate);
		}

		/// <summary>
		/// Row shape for the hire query. The hire start and end columns selected there have no
		/// matching property, so Dapper leaves them unmapped.
		/// </summary>
		private class UserInfoAndBalanceDto
		{
			public long UserId { get; set; }
			public string Username { get; set; }
			public int Rowstatus { get; set; }
			public string Email { get; set; }
			public double BalanceStartOfHire { get; set; }
			public double TransactionsSinceHireStart { get; set; }
			public DateTime? DisableTopUpAfter { get; set; }

			/// <summary>
			/// The balance at the start of the hire, plus the invoice prices of transactions from
			/// the hire start up to the range start, gives the balance carried into the range.
			/// </summary>
			public double BalanceAtStartOfMonth() => BalanceStartOfHire + TransactionsSinceHireStart;
		}

		private Task<IEnumerable<UserInfoAndBalanceDto>> GetUsersWithBalanceAsync(DateTime startDate, DateTime endDate)
		{
			// The union has two branches. The first takes, per user, the latest hire already
			// running at startDate and sums that user's transactions between the hire start and
			// startDate. The second covers users with no hire running at startDate: it takes their
			// earliest hire starting after startDate and no later than endDate, with prior
			// transactions fixed at 0.
			var sql = @"
            SELECT hir.usr_userid AS UserId,
                    du.usr_name AS Username,
                    du.usr_email AS Email,
                    NVL(du.usr_rowstatus,0) AS Rowstatus,
                    hir.hir_from,
                    hir.hir_to,
                    hir.hir_balancestart AS BalanceStartOfHire,
                    NVL((SELECT SUM(tad_invoiceprice)
                        FROM dv_transaction tac
                        JOIN dv_transactiondetail tad ON tac.tac_transactionid = tad.tac_transactionid
                        WHERE tac.USR_USERID = hir.usr_userid AND tac.tac_date >= hir.hir_from AND tac.tac_date < :startDate), 0) AS TransactionsSinceHireStart,
                    du.USR_DISABLE_TOP_UP_AFTER AS DisableTopUpAfter
            FROM dv_hire hir
            JOIN DV_USER du ON hir.usr_userid = du.usr_userid
            JOIN (
                SELECT usr_userid, MAX(hir_from) hir_from
                FROM dv_hire
                WHERE hir_from <= :startDate
                AND hir_to >= :startDate
                GROUP BY usr_userid
            ) m ON hir.usr_userid = m.usr_userid AND hir.hir_from = m.hir_from
            UNION
            SELECT hir.usr_userid AS UserId,
                    du.usr_name AS Username,
                    du.usr_email AS Email,
                    NVL(du.usr_rowstatus,0) AS Rowstatus,
                    hir.hir_from,
                    hir.hir_to,
                    hir.hir_balancestart AS BalanceStartOfHire,
                    0 AS TransactionsSinceHireStart,
                    du.USR_DISABLE_TOP_UP_AFTER AS DisableTopUpAfter
            FROM dv_hire hir
            JOIN DV_USER du ON hir.USR_USERID = du.USR_USERID
                AND 0 = (select count(*)
                 FROM dv_hire where usr_userid = du.usr_userid and hir_from <= :startDate AND hir_to >= :startDate)
            JOIN (
                SELECT usr_userid, MIN(hir_from) hir_from
                FROM dv_hire
                WHERE hir_from > :startDate
                AND hir_from <= :endDate
                GROUP BY usr_userid
            ) m ON hir.usr_userid = m.usr_userid AND hir.hir_from = m.hir_from
            ORDER BY UserId, hir_from";
			// Dapper binds startDate and endDate by name to the colon-prefixed placeholders.
			return _dbConnection.QueryAsync<UserInfoAndBalanceDto>(sql, new { startDate, endDate });
		}

		private class QuotaDetailsDto
		{
			public long UserId { get; set; }
			public double Purchased { get; set; }
			public double Balance { get; set; }
			public double TotalBytesUsedInPeriod { get; set; }
			public double MoneyUsed { get; set; }
		}

		private async Task<Dictionary<long, QuotaDetailsDto>> GetQuotaDetailsForUsersAsync(List<long> userIds, DateTime startDate, DateTime endDate)
		{
			// An empty user list skips the database round trip and returns an empty dictionary.
			if (userIds.Count == 0)
				return new Dictionary<long, QuotaDetailsDto>();
			// Types 2 and 3 are purchases: Purchased sums their price and Balance sums their
			// invoice price. Types 1 and 4 are usage: bytes are the type-1 amounts minus the
			// type-4 amounts, and MoneyUsed adds both prices. Dates run from startDate inclusive
			// to endDate exclusive.
			var sql = @"
            SELECT
                dt.usr_userid as UserId,
                ROUND(NVL(SUM(CASE WHEN dtd.tat_transactiontypeid IN (2,3) THEN dtd.tad_price END), 0), 2) as Purchased,
                ROUND(NVL(SUM(CASE WHEN dtd.tat_transactiontypeid IN (2,3) THEN dtd.tad_invoiceprice END), 0), 2) as Balance,
                NVL(SUM(CASE WHEN dtd.tat_transactiontypeid IN (1) THEN dtd.tad_amount ELSE 0 END - CASE WHEN dtd.tat_transactiontypeid IN (4) THEN dtd.tad_amount ELSE 0 END), 0) as TotalBytesUsedInPeriod,
                NVL(SUM(CASE WHEN dtd.tat_transactiontypeid IN (1) THEN dtd.tad_price ELSE 0 END + CASE WHEN dtd.tat_transactiontypeid IN (4) THEN dtd.tad_price ELSE 0 END), 0) as MoneyUsed
            FROM dv_transaction dt
            JOIN dv_transactiondetail dtd ON dt.tac_transactionid = dtd.tac_transactionid
            WHERE dt.usr_userid IN :userIds
            AND dt.tac_date >= :startDate
            AND dt.tac_date < :endDate
            GROUP BY dt.usr_userid";
			// Dapper expands the userIds list into the IN clause's value list.
			var result = await _dbConnection.QueryAsync<QuotaDetailsDto>(sql, new { userIds, startDate, endDate });

			// GROUP BY yields one row per user, so ToDictionary never meets a duplicate key.
			return result.ToDictionary(r => r.UserId, r => r);
		}

		private async Task<Dictionary<long, double>> GetPendingTransactionsForUsersAsync(List<long> userIds)
		{
			if (userIds.Count == 0)
				return new Dictionary<long, double>();
			var results = new Dictionary<long, double>();
			// Each user costs one database call, so run time grows with the number of users.
			foreach (var userId in userIds)
			{
				var pending = await _dbConnection.QueryFirstOrDefaultAsync<double?>(
					"SELECT quota.ip_pending_trans(:userId) from dual", new { userId });
				// A null result adds no entry, and the build step then counts that user's pending
				// amount as 0.
				if (pending.HasValue)
					results[userId] = Math.Round(pending.Value, 2);
			}
			return results;
		}

		private Task<double?> GetMaxPurchasePerMonthAsync()
		{
			var sql = "SELECT dc.COM_QUOTAMAXPERMONTH FROM DV_COMPANY dc";
			// Null when the cap column is null or the table is empty. The build step turns null
			// into -1.
			return _dbConnection.QueryFirstOrDefaultAsync<double?>(sql);
		}
    }
}
