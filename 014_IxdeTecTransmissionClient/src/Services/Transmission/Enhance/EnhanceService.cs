/*
 * Sends an email's subject and content to a remote gRPC enhancement service and maps the reply to
 * an EmailEnhanceResponseDto. EnhanceEmailAsync gets a client from the factory, attaches request
 * metadata headers, sets an absolute call deadline and copies the reply fields into the DTO. Any
 * exception thrown inside the try block is logged and turned into a fallback response instead of
 * being passed to the caller.
 */
using Microsoft.Extensions.Logging;
using Transmission.Enhance;
using Grpc.Core;
using IxdeTec.Transmission.Client.Grpc;
using IxdeTec.Transmission.Client.Dtos.v1;

namespace IxdeTec.Transmission.Client.Services.Transmission.Enhance;

public class EnhanceService : IEnhanceService
{
    private IGrpcClientFactory<global::Transmission.Enhance.Enhance.EnhanceClient> _grpcClientFactory;
    private ITransmissionApiClientRequestMetadataProvider _clientRequestMetadataProvider;
    private ILogger<EnhanceService> _logger;

    public EnhanceService(
        IGrpcClientFactory<global::Transmission.Enhance.Enhance.EnhanceClient> grpcClientFactory,
        ITransmissionApiClientRequestMetadataProvider clientRequestMetadataProvider,
        ILogger<EnhanceService> logger)
    {
        _grpcClientFactory = grpcClientFactory;
        _clientRequestMetadataProvider = clientRequestMetadataProvider;
        _logger = logger;
    }

    public async Task<EmailEnhanceResponseDto> EnhanceEmailAsync(
        EmailEnhanceRequestDto requestDto,
        CancellationToken cancellationToken,
        TimeSpan callDeadlineSeconds)
    {
        try
        {
            _logger.LogInformation("Class={class}, Method={method}, Message={message}", nameof(EnhanceService), nameof(EnhanceEmailAsync), "Starting enhancement for email with subject: " + requestDto.EmailSubject);

            // A client is requested from the factory on every call rather than stored in a field.
            var client = await _grpcClientFactory.GetClient();
            var headers = _clientRequestMetadataProvider.GetMetadata();

            var request = new EnhanceEmailRequest
            {
                EmailMessage = new EmailMessage
                {
                    EmailContent = requestDto.EmailContent,
                    EmailSubject = requestDto.EmailSubject
                }
            };
            // The deadline is absolute, taken when the call starts: a TimeSpan of 30 seconds gives
            // UtcNow plus 30 seconds, and an overrun surfaces as an exception handled by the catch
            // below.
            var reply = await client.EnhanceEmailAsync(
                request,
                headers,
                deadline: DateTime.UtcNow.Add(callDeadlineSeconds),
                cancellationToken);

            var responseDto = new EmailEnhanceResponseDto
            {
                EnhancedContent = reply.EnhancedContent,
                Success = reply.Success,
                Clear = reply.Clear,
                Issues = reply.Issues.ToList()
            };

            _logger.LogInformation("Class={class}, Method={method}, Message={message}", nameof(EnhanceService), nameof(EnhanceEmailAsync), "Enhancement completed for email with subject: " + requestDto.EmailSubject);
            return responseDto;
        }
        catch (Exception ex)
        {
            // Only the exception's message text is logged, not its stack trace.
            _logger.LogError("Class={class}, Method={method}, Message={message}, Error={error}", nameof(EnhanceService), nameof(EnhanceEmailAsync), "Error occurred while enhancing email with subject: " + requestDto.EmailSubject, ex.Message);
            // Cancellation and deadline failures also end here, so callers must check Success
            // before trusting EnhancedContent, which is empty in this case.
            return new EmailEnhanceResponseDto { EnhancedContent = string.Empty, Success = false, Clear = true };
        }
    }
}
