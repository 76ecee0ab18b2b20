/*
 * Authorizes a request by checking the caller's account permissions through MediatR;
 * CanReadAttribute and CanWriteAttribute construct it with a permission list and a required level.
 * WebSocket requests that carry the token in Sec-WebSocket-Protocol are first authenticated with
 * the Bearer scheme. The numeric sub claim then selects the account. The highest level returned
 * across the listed permissions must reach the required level, otherwise the request is forbidden.
 */
namespace IxdeTec.Ship.API.Attributes
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using IxdeTec.Ship.API.Controllers.Base;
    using IxdeTec.Ship.Application.Domain.Account.Queries;
    using IxdeTec.Ship.Application.Dtos.Account;
    using Microsoft.AspNetCore.Authentication;
    using Microsoft.AspNetCore.Http;
    using MediatR;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Filters;

    public class CanAccessFilter : IAsyncAuthorizationFilter
    {
        private readonly Permission[] _permissions;
        private readonly PermissionLevel _permissionLevel;
        private readonly IMediator _mediator;

        public CanAccessFilter(Permission[] permission, PermissionLevel permissionLevel, IMediator mediator)
        {
            _permissions = permission;
            _permissionLevel = permissionLevel;
            _mediator = mediator;
        }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            // SignalR treats protocols and authorization as a single entity. Hence, the Authorization header is not present in the request.
            // For that reason we copy the token to the authorization header, so that we can leverage existing logic
            if (context.HttpContext.Request.Headers.TryGetValue("Sec-WebSocket-Protocol", out var protocolHeader))
            {
                // The first protocol value is used as the bearer token.
                context.HttpContext.Request.Headers.Append("Authorization", $"Bearer {protocolHeader.First()}");
                var authResult = await context.HttpContext.AuthenticateAsync("Bearer");

                if (authResult.Succeeded)
                {
                    context.HttpContext.User.Identities.Append(authResult.Principal.Identity);
                    foreach (var claim in authResult.Principal.Claims)
                    {
                        // Claims from the WebSocket authentication are added to the current user's
                        // first identity, so the sub lookup below can find them.
                        context.HttpContext.User.Identities.First().AddClaim(claim);
                    }
                }

                // Ensure the server always returns a protocol header that matches one in this list
                context.HttpContext.Response.Headers.Append("Sec-WebSocket-Protocol", protocolHeader);
            }

            var subClaim = context.HttpContext.User.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
            // A missing or non-numeric sub claim returns 401 before any permission query runs.
            if (!long.TryParse(subClaim, out var userId))
            {
                context.Result = new UnauthorizedResult();
                return;
            }

            // Starts at 0, so an empty permission list leaves 0. Example: answers 1 and 2 give 2,
            // which is then compared with the required level as an integer.
            long highestPermission = 0;
            foreach (var permission in _permissions)
            {
                var result = await _mediator.Send(new CheckAccountPermissionQuery { AccountId = userId, Permission = permission }, context.HttpContext.RequestAborted);
                if (result > highestPermission)
                {
                    highestPermission = result;
                }
            }

            if (highestPermission < (int)_permissionLevel)
            {
                context.Result = BaseController.Forbid(context.HttpContext);
            }
        }
    }
}
