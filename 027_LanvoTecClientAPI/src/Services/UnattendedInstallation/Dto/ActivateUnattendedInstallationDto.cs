/*
 * Request body sent by UnattendedInstallationService: activation code, installation name and a
 * GUID password.
 */
using System;

namespace LanvoTec.Client.API.Services.UnattendedInstallation.Dto
{
  public class ActivateUnattendedInstallationDto
  {
    public string ActivationCode { get; set; }
    public string InstallationName { get; set; }
    public Guid Password { get; set; }
  }
}
