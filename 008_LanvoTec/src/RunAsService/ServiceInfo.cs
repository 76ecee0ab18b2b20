/*
 * Name and version used in the start, stop and error log messages.
 */
using System;

namespace LanvoTec.RunAsService
{
    public class ServiceInfo
    {
        public string ServiceName { get; set; }
        public string Version { get; set; }
    }
}
