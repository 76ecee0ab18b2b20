using System;

namespace LanvoTec.Client.API.Model
{
    /// <summary>
    /// Sent to the server; filled from the OS values stored by UpdateRuntimeOsInformation.
    /// </summary>
    public class OperatingSystemInfoDto
    {
        /// <summary>
        /// Values:
        /// windows, linux, osx, freebsd
        /// </summary>
        public string Type { get; set; } = null!;

        /// <summary>
        /// Operating systems name (Microsoft Windows 10.0.19044)
        /// </summary>
        public string Description { get; set; } = null!;

        /// <summary>
        /// Bitness (x64, arm64 for example)
        /// </summary>
        public string? Bitness { get; set; }

        /// <summary>
        /// Optional, matching the nullable osProductName that is stored.
        /// </summary>
        public string? ProductName { get; set; }

        /// <summary>
        /// Defaults to DateTime.MinValue when it is not set.
        /// </summary>
        public DateTime RegisteredAt { get; set; }
    }
}
