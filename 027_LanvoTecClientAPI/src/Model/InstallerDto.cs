namespace LanvoTec.Client.API.Model
{
    /// <summary>
    /// As set up by the Client Api Management in the admin panel
    /// </summary>
    public class InstallerDto
    {
        /// <summary>
        /// ServiceName and Version together identify the update that GetUpdate looks up.
        /// </summary>
        public string ServiceName { get; set; } = null!;
        public string Version { get; set; } = null!;

        /// <summary>
        /// Type: url
        /// </summary>
        public string Type { get; set; } = null!;

        /// <summary>
        /// Set up link to the blob storage with access token embedded
        /// </summary>
        public string? SetupLink { get; set; }
    }
}
