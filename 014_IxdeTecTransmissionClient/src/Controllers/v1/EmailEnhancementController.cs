/*
 * Exposes an authorized POST endpoint at api/v1/EmailEnhancement/Enhance. It logs the request's
 * subject, passes the body to IEnhanceService with a fixed 30-second deadline, and maps the
 * result's Success flag to an HTTP status. The service's DTO is the response body in both
 * outcomes, so callers get the same shape on success and on failure.
 */
using IxdeTec.Transmission.Client.Dtos.v1;
using IxdeTec.Transmission.Client.Services.Transmission.Enhance;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace IxdeTec.Transmission.Client.Controllers.v1;

[Authorize]
[ApiController]
[Route("api/v1/[controller]")]
public class EmailEnhancementController : ControllerBase
{
    private readonly IEnhanceService _enhanceService;

    private readonly ILogger<EmailEnhancementController> _logger;

    public EmailEnhancementController(IEnhanceService enhanceService, ILogger<EmailEnhancementController> logger)
    {
        _enhanceService = enhanceService;
        _logger = logger;
    }

    [HttpPost("Enhance")]
    public async Task<ActionResult<EmailEnhanceResponseDto>> EnhanceEmailAsync([FromBody] EmailEnhanceRequestDto request,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("Class={class}, Method={method}, Message={message}", nameof(EmailEnhancementController),
            nameof(EnhanceEmailAsync), $"Enhancement requested for email with subject: {request.EmailSubject}");

        // Passes the request's cancellation token on; the 30-second deadline is set here and not
        // read from TransmissionOptions.
        EmailEnhanceResponseDto response =
            await _enhanceService.EnhanceEmailAsync(request, cancellationToken, TimeSpan.FromSeconds(30));

        // A failed result becomes a 500 with the DTO as its body; this action has no 4xx path.
        if (!response.Success)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, response);
        }

        return Ok(response);
    }
}
