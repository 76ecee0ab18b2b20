/*
 * Exposes HTTP endpoints that turn requests about hire (sign-on) records into mediator queries and
 * commands, mostly through the base controller's SendQuery and SendCommand helpers. "Me" routes
 * take the user id from the authenticated user rather than from the request, so callers can only
 * act on their own records. Crew routes are gated by CanRead or CanWrite permission attributes.
 * Several actions first load the record with GetHireByIdQuery to check that it exists, who owns it
 * or how its dates compare before sending the command.
 */
namespace IxdeTec.Ship.API.Controllers.Hire;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxdeTec.Ship.API.Attributes;
using IxdeTec.Ship.API.Controllers.Base;
using IxdeTec.Ship.Application;
using IxdeTec.Ship.Application.Domain.Hire.Crew.Commands;
using IxdeTec.Ship.Application.Domain.Hire.Crew.Queries;
using IxdeTec.Ship.Application.Domain.Hire.Me.Command;
using IxdeTec.Ship.Application.Domain.Hire.Me.Queries;
using IxdeTec.Ship.Application.Domain.Hire.Queries;
using IxdeTec.Ship.Application.Domain.Shared;
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Dtos.Hire;
using IxdeTec.Ship.Application.Dtos.Hire.Crew;
using IxdeTec.Ship.Application.Dtos.Login;
using IxdeTec.Ship.Application.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MediatR;

/// <summary>
/// Class-level Authorize requires an authenticated caller on every action; the CanRead and CanWrite
/// attributes add permission checks on top. The mediator and logger go to the base controller,
/// while the injected create service is used only by CreateHireMe.
/// </summary>
[Authorize]
[ApiController]
public class HireController(
    IMediator mediator,
    ILogger< BaseController > logger,
    AutoRegisterService< TryCreateHireCommand, (HireDto ?hire, ErrorResult ?error) > _tryCreateHireService
) : BaseController( mediator, logger )
{
    #region Me

    [HttpPost( "Me/Create" )]
    [Audit( "Sign-on for logged in user created" )]
    public async Task< ActionResult< HireDto > > CreateHireMe( [FromBody] CreateHireMeRequest dto, CancellationToken cancellationToken )
    {
        UserDto? user = GetAuthenticatedUser();
        // The service returns a tuple instead of throwing: a non-null error is mapped to an HTTP
        // result by GetErrorResult, otherwise the created hire is returned with 200.
        var ( hire, error ) = await _tryCreateHireService.Handle( new( user.Id, dto.ToDate ), cancellationToken );
        if ( error is not null ) return GetErrorResult( error );

        return Ok( hire );
    }

    [HttpPut( "Me/:Delete" )]
    [IdExistsInTable( "hireId", typeof(HireTable) )]
    [Audit( "Sign-on for logged in user removed" )]
    public async Task< IActionResult > DeleteHireMe( [FromQuery] long hireId, CancellationToken cancellationToken )
    {
        // The record is loaded here so that its owner can be compared with the caller before
        // anything is deleted.
        HireDto? hireInfo = await _mediator.Send( new GetHireByIdQuery { HireId = hireId }, cancellationToken );
        if ( hireInfo is null ) return NotFound();
        UserDto? user = GetAuthenticatedUser();
        // Forbid covers both a missing user and a record owned by someone else, so this route only
        // deletes the caller's own records; CrewDeleteHire sends the same command without an
        // ownership check and relies on CanWrite instead.
        if ( user is null || user.Id != hireInfo.UserId ) return Forbid();

        return await SendCommand( new DeleteHireCommand { HireId = hireId }, cancellationToken );
    }

    [HttpGet( "Me/ListHire" )]
    public Task< ActionResult< IEnumerable< HireDto > > > ListHire( CancellationToken cancellationToken )
    {
        // The query is scoped to the caller's id, which is why this action needs no permission
        // attribute.
        return SendQuery( new GetHireListQuery { UserId = GetAuthenticatedUser().Id }, cancellationToken );
    }

    [HttpGet( "Me/Hire" )]
    public Task< ActionResult< HireDto > > GetMyHire( CancellationToken cancellationToken )
    {
        return SendQuery( new GetMyHireQuery { UserId = GetAuthenticatedUser().Id }, cancellationToken );
    }

    #endregion Me

    /// <summary>
    /// Only the class-level authentication applies here; no permission attribute is required.
    /// </summary>
    [HttpGet( "Count" )]
    public Task< ActionResult< HireCountDto > > GetHireCount( CancellationToken cancellationToken )
    {
        return SendQuery( new GetHireCountQuery(), cancellationToken );
    }

    [HttpGet( "History" )]
    [CanRead( Permission.Hire )]
    public Task< ActionResult< IEnumerable< HireDto > > > GetHireHistory( CancellationToken cancellationToken )
    {
        return SendQuery( new GetHireHistoryQuery(), cancellationToken );
    }

    [HttpGet( "Active" )]
    [CanRead( Permission.Hire )]
    public Task< ActionResult< IEnumerable< HireDetailedDto > > > GetActiveHire( CancellationToken cancellationToken )
    {
        return SendQuery( new GetActiveHireQuery(), cancellationToken );
    }

    [HttpGet( "Pending" )]
    [CanRead( Permission.HireSingleSignOn )]
    public Task< ActionResult< IEnumerable< HireDto > > > GetPendingHire( CancellationToken cancellationToken )
    {
        return SendQuery( new GetPendingHireQuery(), cancellationToken );
    }

    [HttpGet( "Crew" )]
    [CanRead( Permission.Hire )]
    public Task< ActionResult< IEnumerable< CrewDto > > > GetCrew( CancellationToken cancellationToken )
    {
        return SendQuery( new GetCrewQuery(), cancellationToken );
    }

    [HttpPost( "Crew/Create" )]
    [CanWrite( Permission.Hire )]
    [Audit( "Sign-on created" )]
    public Task< ActionResult< HireDto > > CreateHire( [FromBody] CreateHireDto dto, CancellationToken cancellationToken )
    {
        return SendCommand( new CreateHireCommand
        {
            Id = dto.Id,
            FromDate = dto.FromDate,
            ToDate = dto.ToDate,
        }, cancellationToken );
    }

    [HttpDelete( "Crew/DeleteHire" )]
    [CanWrite( Permission.Hire )]
    [IdExistsInTable( "hireId", typeof(HireTable) )]
    [Audit( "Sign-on removed" )]
    public Task< IActionResult > CrewDeleteHire( [FromQuery] long hireId, CancellationToken cancellationToken )
    {
        return SendCommand( new DeleteHireCommand { HireId = hireId }, cancellationToken );
    }

    [HttpGet( "Crew/WithoutHire" )]
    [CanRead( Permission.Hire )]
    public Task< ActionResult< IEnumerable< CrewDto > > > GetCrewWithoutHire( CancellationToken cancellationToken )
    {
        return SendQuery( new GetCrewWithoutHireQuery(), cancellationToken );
    }

    [HttpGet( "Crew/Next" )]
    [CanRead( Permission.Hire, Permission.HireSingleSignOn )]
    public Task< ActionResult< IEnumerable< NextHireDto > > > GetNextHire( CancellationToken cancellationToken )
    {
        return SendQuery( new GetNextHireQuery(), cancellationToken );
    }

    /// <summary>
    /// Approve and Reject send the same RespondHireCommand and differ only in Action; the caller is
    /// recorded as ApproverId, and the id is checked against PreHireTable before the action runs.
    /// </summary>
    [HttpPut( "Crew/{id}/:Approve" )]
    [CanWrite( Permission.HireSingleSignOn )]
    [IdExistsInTable( "id", typeof(PreHireTable) )]
    [Audit( "Sign-on approved" )]
    public Task< IActionResult > ApproveHire( [FromRoute] long id, CancellationToken cancellationToken )
    {
        return SendCommand( new RespondHireCommand
        {
            HireId = id,
            ApproverId = GetAuthenticatedUser().Id,
            Action = RespondAction.Approve,
        }, cancellationToken );
    }

    [HttpPut( "Crew/{id}/:Reject" )]
    [CanWrite( Permission.HireSingleSignOn )]
    [IdExistsInTable( "id", typeof(PreHireTable) )]
    [Audit( "Sign-on rejected" )]
    public Task< IActionResult > RejectHire( [FromRoute] long id, CancellationToken cancellationToken )
    {
        return SendCommand( new RespondHireCommand
        {
            HireId = id,
            ApproverId = GetAuthenticatedUser().Id,
            Action = RespondAction.Reject,
        }, cancellationToken );
    }
    
    [HttpPut("Crew/{id}/:Edit")]
    [CanWrite( Permission.HireSingleSignOn )]
    [IdExistsInTable( "id", typeof(PreHireTable) )]
    [Audit( "Sign-on modified" )]
    public async Task<IActionResult> EditPreHire([FromRoute] long id, [FromQuery] DateTime toDate, CancellationToken cancellationToken)
    {
        var hireInfo = await _mediator.Send(new GetHireByIdQuery { HireId = id }, cancellationToken);
        if (hireInfo is null) return NotFound();
        // Equal dates pass; a toDate one day before FromDate returns 400 and no command is sent.
        if (toDate < hireInfo.FromDate) return BadRequest("To date cannot be earlier than from date");
        // The loaded hireInfo is passed along with the command, so its current values travel with
        // the new end date.
        return await SendCommand(new EditPreHireCommand {HireId = id, HireInfo = hireInfo, ToDate = toDate}, cancellationToken );
    }
    
    [HttpPut( ":Edit" )]
    [IdExistsInTable( "userId", typeof(UserTable) )]
    [Audit( "Sign-on modified" )]
    public async Task< IActionResult > EditHire( [FromQuery] long userId, [FromQuery] long hireId, [FromQuery] DateTime toDate, CancellationToken cancellationToken )
    {
        var user = GetAuthenticatedUser();

        // Editing one's own record skips the permission lookup; editing another user's record
        // requires Write on Hire.
        if ( user.Id != userId )
        {
            bool hasPermission = await HasPermission( Permission.Hire, PermissionLevel.Write, cancellationToken );
            if ( !hasPermission ) return Forbid();
        }

        // The result is an int, and only the value 1 is examined below to decide the edit type.
        int groupPermission = await _mediator.Send( new GetUserSigninApprovalQuery { UserId = userId }, cancellationToken );

        var hireInfo = await _mediator.Send( new GetHireByIdQuery { HireId = hireId }, cancellationToken );
        if ( hireInfo is null ) return NotFound();
        // This stops a caller who is allowed to edit userId from changing a record that belongs to
        // a different user by supplying its hireId.
        if ( hireInfo.UserId != userId ) return Forbid();

        // The edit stays DateExtended unless the new date is later than the current ToDate and the
        // approval value is 1. For example, extending by a week with value 1 gives SigninRequired;
        // the same extension with value 0, or any shortening with value 1, stays DateExtended.
        EditType editType = EditType.DateExtended;
        if ( toDate > hireInfo.ToDate && groupPermission == 1 )
            editType= EditType.SigninRequired;
        // User is the authenticated caller, which may differ from userId when an editor with the
        // Write permission changes someone else's record.
        return await SendCommand( new EditHireCommand
        {
            HireId = hireId,
            HireInfo = hireInfo,
            ToDate = toDate,
            EditType = editType,
            User = user
        }, cancellationToken );
    }
}
