/*
 * Returns one page of internet transactions in a date range, newest first, for an admin listing.
 * The inner query orders the rows before Oracle's ROWNUM numbers them, and the outer filter then
 * keeps the requested slice. That order of steps makes the page boundaries follow transaction
 * date.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.Application.Dtos.Internet.Quota;
using IxdeTec.Ship.Application.Infrastructure;
using Dapper;
using MediatR;

namespace IxdeTec.Ship.Application.Domain.Internet.Quota.Queries;

public class GetAdminTransactionsQuery : IRequest<IEnumerable<AdminTransactionDto>>
{
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public int Offset { get; set; }
    public int MaxSize { get; set; }
}

public class GetAdminTransactionsHandler : BaseHandler, IRequestHandler<GetAdminTransactionsQuery, IEnumerable<AdminTransactionDto>>
{
    public GetAdminTransactionsHandler(DbConnection dbConnection) : base(dbConnection)
    {
    }

    public Task<IEnumerable<AdminTransactionDto>> Handle(GetAdminTransactionsQuery query, CancellationToken cancellationToken)
    {

        // Transaction types 1 and 4 are labelled Usage and all others Top-up. Type 3 shows
        // Self-service in place of its stored description. Both ends of the date range are
        // inclusive.
        string sql = @"SELECT *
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
                                       dtd.TAD_AMOUNT BytesUsed,
                                       du.USR_USERID PurchasedById,
                                       du.USR_NAME PurchasedByName
                                FROM DV_TRANSACTION dt
                                INNER JOIN DV_TRANSACTIONDETAIL dtd ON dt.TAC_TRANSACTIONID = dtd.TAC_TRANSACTIONID
                                INNER JOIN DV_TRANSACTIONTYPE dtt ON dtt.TAT_TRANSACTIONTYPEID = dtd.TAT_TRANSACTIONTYPEID
                                INNER JOIN DV_USER du ON dt.USR_USERID = du.USR_USERID
                                WHERE dt.TAC_DATE >= :FromDate
                                      AND dt.TAC_DATE <= :ToDate
                                ORDER BY dt.TAC_DATE DESC) t)
                        WHERE rownumber > :Offset";

        // A MaxSize of zero or less adds no upper bound, so every row after Offset is returned.
        if (query.MaxSize > 0)
        {
            sql += @" AND rownumber <= :MaxSize";
        }

        var dynamicParameters = new
        {
            Offset = query.Offset,
            MaxSize = query.Offset + query.MaxSize,
            FromDate = query.FromDate,
            ToDate = query.ToDate == DateTime.MinValue ? DateTime.UtcNow : query.ToDate,
        };

        return _dbConnection.QueryAsync<AdminTransactionDto>(sql, dynamicParameters);
    }
}
