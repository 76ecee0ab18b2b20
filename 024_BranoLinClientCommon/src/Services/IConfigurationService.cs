/*
 * Contract for retrieving all access client configurations as one sequence, given a cancellation
 * token.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Dorrano.Identity.Shared.Dtos;

namespace BranoLin.Client.Common.Services;

public interface IConfigurationService
{
    Task<IEnumerable<AccessClientConfig>> GetConfiguration(
        CancellationToken cancellationToken);
}
