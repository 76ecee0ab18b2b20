/*
 * Turns a gRPC activity report into a UserActivityDetailsDto and passes it to
 * IUserActivityService, together with the caller's claims principal taken from the call's HTTP
 * context. The request's oneof decides which part of the DTO is filled. A request with neither
 * SMTP nor Ship API details, or a store that reports failure, ends the call with InvalidArgument.
 */
using Access.Client.Shared;
using Access.Client.Shared.Dtos;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using OpenIddict.Validation.AspNetCore;

namespace BranoLin.Client.Services;

/// <summary>
/// gRPC Access.Client.Shared.UserActivity: the SMTP server and the Ship API report what a user did,
/// with the user's bearer token, and it is stored like the HTTP reports of UserActivityController.
/// </summary>
[Authorize(AuthenticationSchemes = OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)]
public class UserActivityBaseImpl : UserActivity.UserActivityBase
{
    private readonly IUserActivityService _userActivityService;

    public UserActivityBaseImpl(IUserActivityService userActivityService)
    {
        _userActivityService = userActivityService;
    }

    public override async Task<Empty> LogUserActivity(LogUserActivityRequest request, ServerCallContext context)
    {
        var details = new UserActivityDetailsDto();
        switch (request.DetailsCase)
        {
            case LogUserActivityRequest.DetailsOneofCase.Smtp:
                // The contract's SMTP message is copied field by field into the shared DTO type,
                // while Ship API details are assigned as they came.
                details.Smtp = new Access.Client.Shared.Dtos.UserActivitySmtpDetails
                {
                    Status = request.Smtp.Status,
                    Subject = request.Smtp.Subject,
                    To = request.Smtp.To,
                    Cc = request.Smtp.Cc,
                    Bcc = request.Smtp.Bcc,
                };
                break;
            case LogUserActivityRequest.DetailsOneofCase.ShipApi:
                details.ShipApi = request.ShipApi;
                break;
            default:
                throw new RpcException(new Status(StatusCode.InvalidArgument, "No activity details were given."));
        }

        // The third argument is true for every report from this endpoint, and the call's
        // cancellation token is passed on so the store can stop if the call is cancelled.
        var stored = await _userActivityService.StoreUserActivity(details, context.GetHttpContext().User, true,
            cancellationToken: context.CancellationToken);
        if (!stored)
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "The activity could not be stored."));
        }

        return new Empty();
    }
}
