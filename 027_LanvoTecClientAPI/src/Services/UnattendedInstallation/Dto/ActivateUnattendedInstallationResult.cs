/*
 * Response read after a successful activation: installation id, a GUID username and a name.
 */
using System;

namespace LanvoTec.Client.API.Services.UnattendedInstallation.Dto
{
  public class ActivateUnattendedInstallationResult
  {
    public Guid InstallationId { get; set; }
    public Guid Username { get; set; }
    public string Name { get; set; }
  }
}
