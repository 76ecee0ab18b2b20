/*
 * Pairs the host's operating system details with the installed service versions in one version
 * order request.
 */
using System.Collections.Generic;

namespace LanvoTec.Client.API.Model
{
    public class ServiceVersionOrderRequest
    {
        public OperatingSystemInfoDto OsInfo { get; set; } = null!;
        public IEnumerable<ServiceVersionShoreDto> ServiceInfo { get; set; } = null!;
    }
}
