/*
 * Plain data holder that pairs a timestamp with two int byte counts and a method string, with no
 * logic of its own.
 */
using System;

namespace IxdeTec.Ship.Application.Dtos.Internet
{
    public class InternetDto
    {
        public DateTime DateTime { get; set; }
        public int BytesFrom { get; set; }
        public int BytesTo { get; set; }
        public string Method { get; set; }
    }
}
