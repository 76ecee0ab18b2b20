/*
 * Contract returning framework information and operating system information, the latter using a
 * caller-supplied logger.
 */
using System.Runtime;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Client.API.Services.Base;


public interface IRuntimeInfoService
{
    FrameworkInfo GetFrameworkInfo();

    OsInfo GetOperatingSystemInfo(ILogger logger);
}
