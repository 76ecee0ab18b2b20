/*
 * Holds two int second counts: a total and the amount spent.
 */
namespace IxdeTec.Ship.Application.Dtos.Internet.Traffic
{
    public class TrafficTimeDto
    {
        public int TotalTimeSec { get; set; }
        public int SpentTimeSec { get; set; }
    }
}
