/*
 * Contract returning an InstallationInfoModel asynchronously, with no arguments.
 */
using LanvoTec.Client.API.Model.InstallationInfo;

namespace LanvoTec.Client.API.Services.InstallationInfo;

public interface IInstallationInfoService 
{
    Task<InstallationInfoModel> GetInstallationInfo();
}
