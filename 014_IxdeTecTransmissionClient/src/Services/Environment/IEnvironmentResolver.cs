/*
 * Contract for asynchronously working out which deployment environment the client runs in.
 */
using IxdeTec.Transmission.Client.DomainEntities.Environment;
using System.Threading.Tasks;

namespace IxdeTec.Transmission.Client.Services.Environment;

public interface IEnvironmentResolver
{
    #region Methods

    Task<DomainEntities.Environment.Environment> ResolveAsync();

    #endregion
}
