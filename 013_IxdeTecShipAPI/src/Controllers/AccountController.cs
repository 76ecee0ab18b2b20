/*
 * Exposes read-only account endpoints, each building a MediatR query and handing it to the base
 * class's SendQuery with the request's cancellation token. The user, stationary user and group
 * lists are gated by CanRead permission attributes. The permission check, access list and account
 * info actions build their query from GetAuthenticatedUser, so the answer concerns the caller
 * rather than an account named in the request.
 */
using IxdeTec.Ship.API.Attributes;
using IxdeTec.Ship.API.Controllers.Base;
using IxdeTec.Ship.Application.Domain.Account.Queries;
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Dtos.Login;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MediatR;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeTec.Ship.API.Controllers
{
	[Authorize]
	[ApiController]
	public class AccountController : BaseController
	{
		public AccountController(IMediator mediator, 
			ILogger<BaseController> logger) : base(mediator, logger)
		{
		}

		/// <summary>
		/// The empty template puts this action at the controller's base route, and it shares its
		/// CanRead permissions with the Stationary list.
		/// </summary>
		[HttpGet("")]
		[CanRead(Permission.AccountGroupManagement, Permission.AccountGroupView)]
		public Task<ActionResult<IEnumerable<UserDto>>> GetUsers(CancellationToken cancellationToken)
		{
			return SendQuery(new GetUsersQuery(), cancellationToken);
		}

		[HttpGet("Stationary")]
		[CanRead(Permission.AccountGroupManagement, Permission.AccountGroupView)]
		public Task<ActionResult<IEnumerable<UserDto>>> GetStationaryUsers(CancellationToken cancellationToken)
		{
			return SendQuery(new GetStationaryUsersQuery(), cancellationToken);
		}

		[HttpGet("Group")]
		[CanRead(Permission.AccountGroupManagement, Permission.AccountEdit, Permission.AccountGroupAssigned)]
		public Task<ActionResult<IEnumerable<UserGroupDto>>> GetUserGroups(CancellationToken cancellationToken)
		{
			return SendQuery(new GetUserGroupsQuery(), cancellationToken);
		}

		/// <summary>
		/// The permission is bound from the route to the Permission enum, while the account id
		/// comes from the authenticated user, so a caller can test only their own permissions.
		/// </summary>
		[HttpGet("Permission/{permission}")]
		[Authorize]
		public Task<ActionResult<long>> CheckAccountPermissions([FromRoute] Permission permission, CancellationToken cancellationToken)
		{
			return SendQuery(new CheckAccountPermissionQuery()
				{ AccountId = GetAuthenticatedUser().Id, Permission = permission }, cancellationToken);
		}



		[HttpGet("Access")]
		[Authorize]
		public Task<ActionResult<IEnumerable<AccessDto>>> Access(CancellationToken cancellationToken)
		{
			return SendQuery(new GetAccountAccessQuery()
				{ AccountId = GetAuthenticatedUser().Id }, cancellationToken);
		}

		/// <summary>
		/// Passes the whole authenticated user object to the query, not just its id.
		/// </summary>
		[HttpGet("AccountInfo")]
		public Task<ActionResult<AccountInfoDto>> GetAccountInfo(CancellationToken cancellationToken)
		{
			return SendQuery(new GetAccountInfoQuery()
				{ User = GetAuthenticatedUser() }, cancellationToken);
		}
	}
}
