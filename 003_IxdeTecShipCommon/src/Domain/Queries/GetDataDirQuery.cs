/*
 * Resolves the application's data folder for MediatR callers. On Windows it returns the
 * GarratoConstants mapped-drive path while a debugger is attached, and otherwise the DataDir value
 * under the GARRATO registry key. On other platforms it uses the DataDir configuration setting.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.Common.Garrato;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;

namespace IxdeTec.Ship.Common.Domain.Queries;

public record GetDataDirQuery : IRequest<string>;

public class GetDataDirQueryHandler : IRequestHandler<GetDataDirQuery, string>
{
    private readonly IConfiguration _configuration;

    public GetDataDirQueryHandler(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public Task<string> Handle(GetDataDirQuery request, CancellationToken cancellationToken)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Registry.GetValue yields null when the key or value is absent, so the task can
            // complete with null here instead of failing.
            string? result = Debugger.IsAttached
                         ? GarratoConstants.BaseMappedNetworkDrivePath
                         : Registry.GetValue(GarratoConstants.GarratoRegistryPath, "DataDir", null)?.ToString();

            return Task.FromResult(result);
        }
        // Off Windows there is no registry: the "DataDir" setting names the folder where given.
        var dataDir = _configuration["DataDir"];
        if (!string.IsNullOrEmpty(dataDir))
        {
            // A relative setting is resolved against the current working directory, e.g. "data"
            // run from /srv/app becomes /srv/app/data.
            return Task.FromResult(Path.GetFullPath(dataDir));
        }
        // The exception type matters, because GetConfigPath in NetworkControlClientConfigCommon
        // catches exactly NotImplementedException to fall back to ApplicationData.
        throw new NotImplementedException();
    }
}
