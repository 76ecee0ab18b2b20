using System;

namespace LanvoTec.Client.API.Model
{
    /// <summary>
    /// One service's installed version as reported to the server.
    /// </summary>
    public class ServiceVersionShoreDto
    {
        /// <summary>
        /// String version of a GUID
        /// </summary>
        public string? InstallationId { get; set; }

        /// <summary>
        /// The service names correspond with NT Service names
        /// </summary>
        public string ServiceName { get; set; } = null!;

        /// <summary>
        /// Version of the service that is installed
        /// </summary>
        public string Version { get; set; } = null!;

        /// <summary>
        /// The product version set in the assembly, this is set to the git version or an semantic version and should be easier to display
        /// </summary>
        public string AssemblyProductVersion { get; set; } = null!;

        /// <summary>
        /// Defaults to DateTime.MinValue when it is not set.
        /// </summary>
        public DateTime InstalledAt { get; set; }
    }
}
