/*
 * Describes a connection with an id, optional start and end times, a status and two
 * LiveTransmissionDto entries.
 */
using System;

namespace IxdeTec.Ship.Application.Dtos.LiveConnection
{
    public class LiveConnectionDto
    {
        public long Id { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        /// <summary>
        /// The type is written as Connection.ConnectionStatus, fully qualified here rather than
        /// imported.
        /// </summary>
        public Connection.ConnectionStatus Status { get; set; }
        /// <summary>
        /// Both transmission properties start null unless set, so readers must check them.
        /// </summary>
        public LiveTransmissionDto UploadTransmission { get; set; }
        public LiveTransmissionDto DownloadTransmission { get; set; }
    }
}
