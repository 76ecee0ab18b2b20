/*
 * Has the same four members as InternetDto: a timestamp, two int byte counts and a method string.
 */
using System;

namespace IxdeTec.Ship.Application.Dtos.Internet.Traffic
{
    public class TrafficUsageDto
    {
        public DateTime DateTime { get; set; }
        public int BytesFrom { get; set; }
        public int BytesTo { get; set; }
        public string Method { get; set; }
    }
}
