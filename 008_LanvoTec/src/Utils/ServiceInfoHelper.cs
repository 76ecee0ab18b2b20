/*
 * Builds a ServiceInfo from a name and the ProductVersion of the assembly's file on disk.
 */
using System.Diagnostics;
using System.Reflection;

namespace LanvoTec.Utils;

using LanvoTec.RunAsService;

public static class ServiceInfoHelper
{
	public static ServiceInfo GetServiceInfo(string serviceName, Assembly assembly)
	{
		return new ServiceInfo
		{
			ServiceName = serviceName,
			Version = FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion
		};
	}
}
