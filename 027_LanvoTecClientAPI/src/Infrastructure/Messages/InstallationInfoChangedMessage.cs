/*
 * Notification carrying the updated installation info model, set once in the constructor.
 */
using LanvoTec.Client.API.Model.InstallationInfo;
using MediatR;

namespace LanvoTec.Client.API.Infrastructure.Messages;

public class InstallationInfoChangedMessage : INotification
{
    public InstallationInfoChangedMessage(InstallationInfoModel installationInfo)
    {
        InstallationInfo = installationInfo;
    }

    public InstallationInfoModel InstallationInfo { get; }
}
