/*
 * Carries two double quota figures, both zero by default.
 */
namespace IxdeTec.Ship.Application.Dtos.Internet.Traffic
{
    public class QuotaRemainingDto
    {
        public double TotalQuotaRemaining { get; set; } = 0;
        public double FreeQuotaRemaining { get; set; } = 0;
    }
}
