/*
 * Applies one nullable top-up disable date to a list of user ids.
 */
namespace IxdeTec.Ship.Application.Dtos.Internet.Quota
{
    public class SetQuotaTopUpDisableDateDto
    {
        public IEnumerable<long> UserIds { get; set; } = null!;
        public DateTime? DisableAfterDate { get; set; }
    }
}
