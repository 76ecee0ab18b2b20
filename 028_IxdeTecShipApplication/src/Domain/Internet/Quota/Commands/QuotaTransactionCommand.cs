/*
 * Records a quota sale between two users as a MediatR command. The handler first checks, with
 * InternetQuotaHandler.IsTopUpAllowed, whether the buyer may top up, given their on-hire status
 * and USR_DISABLE_TOP_UP_AFTER date. Only then does it open a transaction, in which one sequence
 * value keys both the header row and its detail row before both are committed together.
 */
using MediatR;
using Dapper;
using IxdeTec.Ship.Application.Infrastructure;
using Oracle.ManagedDataAccess.Client;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Internet.Quota.Commands
{
    public class QuotaTransactionCommand : IRequest<ErrorResult>
    {
        public long SellerId { get; set; }

        public long BuyerId { get; set; }

        public decimal Amount { get; set; }

        public decimal Price { get; set; }

        public int TransactionTypeId { get; set; }
    }
}

namespace IxdeTec.Ship.Application.Domain.Internet.Quota.Commands
{
    /// <summary>
    /// Books a quota transaction: a DV_TRANSACTION row for the buyer, sold by the seller, with one
    /// DV_TRANSACTIONDETAIL of the amount and price. Refused while the buyer may not top up.
    /// </summary>
    public class QuotaTransactionCommandHandler : BaseHandler, MediatR.IRequestHandler<QuotaTransactionCommand, ErrorResult>
    {
        public QuotaTransactionCommandHandler(DbConnection dbConnection) : base(dbConnection) { }

        public async Task<ErrorResult> Handle(QuotaTransactionCommand command, CancellationToken cancellationToken)
        {
            // Both checks read the buyer's data, not the seller's, and run before the transaction
            // opens, so a refusal writes nothing.
            var hired = await _dbConnection.QueryFirstOrDefaultAsync<bool>("SELECT IS_USER_ONHIRE(:userId) FROM DUAL", new { userId = command.BuyerId });
            var disableAfter = await _dbConnection.QueryFirstOrDefaultAsync<DateTime?>(
                "SELECT USR_DISABLE_TOP_UP_AFTER FROM DV_USER WHERE USR_USERID = :userId", new { userId = command.BuyerId });
            if (!InternetQuotaHandler.IsTopUpAllowed(hired, disableAfter))
                return ErrorResult.Failure(System.Net.HttpStatusCode.Forbidden, "Top-up is not allowed for the user");

            await using var transaction = await _dbConnection.BeginTransactionAsync(cancellationToken);
            // Taking the id first lets both inserts share it; an Oracle sequence value stays used
            // even if the transaction rolls back.
            var transactionId = await _dbConnection.QuerySingleAsync<long>("SELECT DV_TRANSACTION_SEQ.NEXTVAL FROM DUAL");
            // The seller is stored as USR_USERID_LOGON, and the date is taken in UTC.
            await _dbConnection.ExecuteAsync(@"INSERT INTO DV_TRANSACTION (TAC_TRANSACTIONID, USR_USERID, USR_USERID_LOGON, TAC_DATE)
                VALUES (:transactionId, :buyerId, :sellerId, :now)",
                new { transactionId, buyerId = command.BuyerId, sellerId = command.SellerId, now = DateTime.UtcNow });
            // Price is bound twice, so TAD_PRICE and TAD_INVOICEPRICE always hold the same value.
            await _dbConnection.ExecuteAsync(@"INSERT INTO DV_TRANSACTIONDETAIL (TAC_TRANSACTIONID, TAT_TRANSACTIONTYPEID, TAD_AMOUNT, TAD_PRICE, TAD_INVOICEPRICE)
                VALUES (:transactionId, :typeId, :amount, :price, :price)",
                new { transactionId, typeId = command.TransactionTypeId, amount = command.Amount, price = command.Price });
            // If either insert throws, this commit is skipped and disposing the uncommitted
            // transaction rolls it back.
            await transaction.CommitAsync(cancellationToken);
            return ErrorResult.Success();
        }
    }
}
