/*
 * Declares an asynchronous call that returns a generated client secret string for the Ship API.
 */
namespace IxdeTec.Ship.API.Services
{
    using System.Threading.Tasks;

    public interface IClientSecretGenerator
    {
        Task<string> GenerateShipApiClientSecret();
    }
}
