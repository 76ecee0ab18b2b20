/*
 * Adds a purchaser id and a purchaser name to the fields inherited from TransactionDto.
 */
namespace IxdeTec.Ship.Application.Dtos.Internet.Quota
{
    public class AdminTransactionDto : TransactionDto
    {
        public long PurchasedById { get; set; }
        public string PurchasedByName { get; set; }
    }
}
