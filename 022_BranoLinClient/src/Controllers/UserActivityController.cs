/*
 * Two endpoints record user activity through the activity service. The first takes the user from a
 * validated access token. The second takes the user from the request body. Each first enriches any
 * IMAP details by fetching the referenced message from the mail service. The DTO is changed in
 * place before it is stored, and a false result from the service becomes a 400.
 */
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Access.Client.Shared.Dtos;
using IxdeTec.Client.Mail;
using static IxdeTec.Client.Mail.Mail;
using BranoLin.Client.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OpenIddict.Validation.AspNetCore;

namespace BranoLin.Client.Controllers;

public class UserActivityController : Controller
{
    private readonly IUserActivityService _userActivityService;
    private readonly MailClient _mailClient;

    public UserActivityController(IUserActivityService userActivityService, MailClient mailClient)
    {
        _userActivityService = userActivityService;
        _mailClient = mailClient;
    }
    
    [Authorize(AuthenticationSchemes = OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
    [HttpPost("~/useractivity")]
    [Produces("application/json")]
    public async Task<IActionResult> LogUserActivity([FromBody] UserActivityDetailsDto userActivityDetailsDto, CancellationToken cancellationToken)
    {
        // Enrichment must run before storing so that the stored record carries the fetched message
        // headers.
        await FetchImapMessageForStoreImapCommand(userActivityDetailsDto);

        // Uses the principal overload with isOAuth true and no client id.
        var result = await _userActivityService.StoreUserActivity(userActivityDetailsDto, User, true, null, cancellationToken);

        if (!result)
        {
            return BadRequest();
        }
        
        return Ok();
    }

    /// <summary>
    /// This endpoint has no Authorize attribute of its own; the identity comes from the body's User
    /// rather than from a token.
    /// </summary>
    [HttpPost("~/useractivity/for-app-password")]
    [Produces("application/json")]
    public async Task<IActionResult> LogUserActivityWithAppPassword([FromBody] UserActivityDetailsAndUser userActivityDetailsDto, CancellationToken cancellationToken)
    {
        await FetchImapMessageForStoreImapCommand(userActivityDetailsDto.Details);

        // Uses the overload taking an explicit user DTO, with isOAuth false.
        var result = await _userActivityService.StoreUserActivity(userActivityDetailsDto.Details, userActivityDetailsDto.User, false, cancellationToken);

        if (!result)
        {
            return BadRequest();
        }
        
        return Ok();
    }

    private async Task FetchImapMessageForStoreImapCommand(UserActivityDetailsDto userActivityDetailsDto)
    {
        // A null DTO or an absent Imap section means there is no message to look up.
        if (userActivityDetailsDto?.Imap == null) {
            return;
        }

        if (userActivityDetailsDto.Imap.MessageInFolderId == null) {
            return;
        }

        var messageInFolderId = userActivityDetailsDto.Imap.MessageInFolderId.Value;

        var message = await _mailClient.GetImapMessageAsync(new GetImapMessageRequest
        {
            MessageInFolderId = messageInFolderId,
        });

        // Values fetched from the mail service overwrite any subject or recipients the caller
        // sent.
        userActivityDetailsDto.Imap.Subject = message.Subject;
        userActivityDetailsDto.Imap.From = message.From;
        userActivityDetailsDto.Imap.To = message.To;
        userActivityDetailsDto.Imap.Cc =  message.Cc;
        userActivityDetailsDto.Imap.Bcc =  message.Bcc;
    }
}
