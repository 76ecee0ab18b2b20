using MediatR;
using Dapper;
using IxdeTec.Ship.Application.Infrastructure;
using Oracle.ManagedDataAccess.Client;
using System.Data.Common;

namespace IxdeTec.Ship.Application.Domain.Internet.Quota.Commands
{
    /// <summary>
    /// Request to trade quota from SellerId to BuyerId; its handler is not in this file.
    /// </summary>
    public class QuotaTransactionCommand : IRequest<ErrorResult>
    {
        public long SellerId { get; set; }

        public long BuyerId { get; set; }

        public decimal Amount { get; set; }

        public decimal Price { get; set; }

        public int TransactionTypeId { get; set; }
    }
}
