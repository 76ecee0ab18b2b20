/*
 * Contract for asking the server for a live link activation code, where the result may be null.
 */
using IxdeTec.Transmission.Client.Services.LanvoTec.Dto;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Transmission.Client.Services.LanvoTec;

public interface ILanvoTecServerService
{
    Task<string?> GenerateActivationCodeForLiveLink(
        GenerateActivationCodeForLiveLinkRequestDto requestDto,
        CancellationToken cancellationToken);
}
