/*
 * Request body for ChangeInstallation, which copies both the blob storage location and the name
 * onto the stored installation.
 */
namespace LanvoTec.Client.API.Model
{
    public class ChangeInstallationDto
    {
        public string BlobStorageLocation { get; set; } = null!;

        public string? Name { get; set; }
    }
}
