/*
 * Sends an email enhancement request with cancellation and a call deadline, and returns the
 * response DTO.
 */
using IxdeTec.Transmission.Client.Dtos.v1;

namespace IxdeTec.Transmission.Client.Services.Transmission.Enhance;

public interface IEnhanceService
{
    Task<EmailEnhanceResponseDto> EnhanceEmailAsync(EmailEnhanceRequestDto requestDto, CancellationToken cancellationToken,
        TimeSpan callDeadlineSeconds);
}
