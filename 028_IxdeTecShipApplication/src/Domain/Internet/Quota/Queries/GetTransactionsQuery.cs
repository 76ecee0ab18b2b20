/*
 * Returns one page of a user's transaction lines within a date range, newest first. The SQL joins
 * each transaction to its detail and type rows and labels types 1 and 4 as usage and every other
 * type as a top-up. It then numbers the sorted rows in an outer query and keeps those after
 * Offset, up to Offset plus MaxSize when MaxSize is positive.
 */
using IxdeTec.Ship.Application.Dtos.Internet.Quota;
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
	/// Gets the transactions of a specified user, sorted by the most
	/// recent first
	/// </summary>
	public class GetTransactionsQuery : IRequest<IEnumerable<TransactionDto>>
	{
		/// <summary>
		/// The user ID to get transactions for
		/// </summary>
		public long UserId { get; set; }
		/// <summary>
		/// Start date for the transactions to retrieve
		/// </summary>
		public DateTime FromDate { get; set; }
		/// <summary>
		/// End date for the transactions to retrieve
		/// </summary>
		public DateTime ToDate { get; set; }
		/// <summary>
		/// Which record index start reading from
		/// </summary>
		public int Offset { get; set; }
		/// <summary>
		/// How many records to retrieve starting from <see cref="Offset"/>
		/// </summary>
		public int MaxSize { get; set; }
	}

	public class GetTransactionsHandler : Infrastructure.BaseHandler, IRequestHandler<GetTransactionsQuery, IEnumerable<TransactionDto>>
	{
        public GetTransactionsHandler(DbConnection dbConnection) : base(dbConnection) { }

		public Task<IEnumerable<TransactionDto>> Handle(GetTransactionsQuery query, CancellationToken cancellationToken)
		{
			// ROWNUM is taken one level above the ORDER BY subquery, so the numbers follow the
			// newest-first order. There is one row per transaction detail, so a transaction with
			// several details fills several rows of a page.
			var sql = @"SELECT *
                        FROM (
                            SELECT t.*, ROWNUM AS rownumber
                            FROM (
                                SELECT dt.TAC_TRANSACTIONID Id,
                                       dt.TAC_DATE Timestamp,
                                       dt.USR_USERID_LOGON SoldBy,
                                       CASE dtd.TAT_TRANSACTIONTYPEID
                                           WHEN 1 THEN 'Usage'
                                           WHEN 4 THEN 'Usage'
                                           ELSE 'Top-up'
                                       END Type,
                                       CASE dtd.TAT_TRANSACTIONTYPEID
                                           WHEN 3 THEN 'Self-service'
                                           ELSE dtt.TAT_DESCRIPTION
                                       END TypeDetail,
                                       dtd.TAD_PRICE TopUpValue,
                                       dtd.TAD_INVOICEPRICE Price,
                                       dtd.TAD_AMOUNT BytesUsed
                                FROM DV_TRANSACTION dt
                                INNER JOIN DV_TRANSACTIONDETAIL dtd ON dt.TAC_TRANSACTIONID = dtd.TAC_TRANSACTIONID
                                INNER JOIN DV_TRANSACTIONTYPE dtt ON dtt.TAT_TRANSACTIONTYPEID = dtd.TAT_TRANSACTIONTYPEID
                                WHERE dt.USR_USERID = :UserId
                                      AND dt.TAC_DATE >= :FromDate
                                      AND dt.TAC_DATE <= :ToDate
                                ORDER BY dt.TAC_DATE DESC) t)
                        WHERE rownumber > :Offset";
			// Without a positive MaxSize, every row after Offset is returned. For example, Offset
			// 20 with MaxSize 10 keeps rownumbers 21 to 30.
			if (query.MaxSize > 0)
				sql += " AND rownumber <= :MaxSize";

			// MaxSize is sent as the absolute upper row number. The ToDate bound is inclusive, and
			// an unset ToDate (DateTime.MinValue) is replaced by the current UTC time.
			var parameters = new
			{
				UserId = query.UserId,
				Offset = query.Offset,
				MaxSize = query.Offset + query.MaxSize,
				FromDate = query.FromDate,
				ToDate = query.ToDate == DateTime.MinValue ? DateTime.UtcNow : query.ToDate
			};

			return _dbConnection.QueryAsync<TransactionDto>(sql, parameters);
		}
    }
}
