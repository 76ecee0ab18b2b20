/*
 * Holds one transmission's id, status and optional start and end times; the System import supplies
 * DateTime.
 */
using System;

namespace IxdeTec.Ship.Application.Dtos.LiveConnection
{
    public class LiveTransmissionDto
    {
        public long Id { get; set; }
        public TransmissionStatus Status { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
    }
}
