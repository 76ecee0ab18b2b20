/*
 * Contract supplying two version strings asynchronously: a dependency version and LanvoTec's own.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace LanvoTec.Client.API.Services.Base
{
    public interface ILanvoTecServiceVersion
    {
        Task<string> GetDependencyVersion();
        Task<string> GetLanvoTecVersion();
    }
}
