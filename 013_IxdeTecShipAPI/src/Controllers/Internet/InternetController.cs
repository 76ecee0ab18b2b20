/*
 * Exposes the Internet HTTP endpoints for usage charts, login sessions, terms acceptance, quota
 * trading, top-up limits and traffic reports, and turns each request into a MediatR query or
 * command. Most actions copy route, query or body values and the authenticated user onto a request
 * object and hand it to the base helpers SendQuery, SendQueryCheckNull or SendCommand, which
 * produce the HTTP result. A few actions await _mediator.Send directly so they can join results,
 * run extra checks first, or map an error tuple to a response. Where a target IP is optional, the
 * caller's connection address, mapped to IPv4, is used in its place. The controller keeps no state
 * of its own beyond the mediator and logger passed to the base class.
 */
using IxdeTec.Ship.API.Controllers.Base;
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Dtos.Internet;
using IxdeTec.Ship.Application.Dtos.Internet.Login;
using IxdeTec.Ship.Application.Dtos.Internet.Quota;
using IxdeTec.Ship.Application.Dtos.Internet.Traffic;
using IxdeTec.Ship.Application.Dtos.NetworkControl;
using IxdeTec.Ship.Application.Domain.Internet.Queries;
using IxdeTec.Ship.Application.Domain.Internet.Login.Commands;
using IxdeTec.Ship.Application.Domain.Internet.Login.Queries;
using IxdeTec.Ship.Application.Domain.Internet.Quota.Commands;
using IxdeTec.Ship.Application.Domain.Internet.Quota.Queries;
using IxdeTec.Ship.Application.Domain.Internet.Traffic.Queries;
using IxdeTec.Ship.Application.Domain.NetworkControl.Dhcp.Queries;
using IxdeTec.Ship.Application.Domain.Account.Commands;
using IxdeTec.Ship.Application.Domain.Internet.TermsAndConditions.Queries;
using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.API.Attributes;
using IxdeTec.Ship.API.Validators.Shared;
using IxdeTec.Ship.API.Services.TermsAndConditions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MediatR;

using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Security.Claims;
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.API.Controllers.Internet
{
  /// <summary>
  /// The class-level Authorize means every action needs an authenticated caller; the CanRead and
  /// CanWrite attributes on single actions add permission checks on top of that.
  /// </summary>
  [Authorize]
  [ApiController]
  public class InternetController : BaseController
  {
    /// <summary>
    /// Only forwards the mediator and logger to BaseController, where _mediator and the Send
    /// helpers used below live.
    /// </summary>
    public InternetController(IMediator mediator, ILogger<BaseController> logger)
      : base(mediator, logger)
    {
    }

    #region GetUsagePerX

    /// <summary>
    /// Gateway-wide hourly usage with no parameters; it needs read permission on Gateways.
    /// </summary>
    [HttpGet("UsagePerHour")]
    [CanRead(Permission.Gateways)]
    public Task<ActionResult<InternetDto>> GetUsagePerHour(CancellationToken cancellationToken)
    {
      return SendQuery<InternetDto>(new GetUsagePerHourQuery(), cancellationToken);
    }

    [HttpGet("UsagePerDay")]
    [CanRead(Permission.Gateways)]
    public Task<ActionResult<InternetDto>> GetUsagePerDay([FromQuery] int days, CancellationToken cancellationToken)
    {
      // The days value is bound from the query string; an absent value binds as 0 and is passed on
      // unchanged, so any range handling is left to the query handler.
      return SendQuery<InternetDto>(new GetUsagePerDayQuery
      {
        GetUsageDays = days
      }, cancellationToken);
    }

    #endregion

    #region Login Management

    /// <summary>
    /// Returns the gateways the current user may log in through; Login reuses the same query to
    /// check a requested carrierVesselId.
    /// </summary>
    [HttpGet("Login/Gateways")]
    public Task<ActionResult<IEnumerable<InternetAllowedGatewayDto>>> GetAllowedLoginGateways(CancellationToken cancellationToken)
    {
      return SendQuery<IEnumerable<InternetAllowedGatewayDto>>(new GetAllowedLoginGatewaysQuery
      {
        User = GetAuthenticatedUser(),
      }, cancellationToken);
    }

    [HttpGet("Login/{id}")]
    public Task<ActionResult<InternetLoginDto>> GetLogin(long id, CancellationToken cancellationToken)
    {
      // SendQueryCheckNull is used here instead of SendQuery, so an id that resolves to nothing is
      // handled by the base helper's null check.
      return SendQueryCheckNull<InternetLoginDto>(new GetLoginQuery
      {
        LoginId = id,
      }, cancellationToken);
    }

    /// <summary>
    /// Lists the caller's own active logins, each joined with its DHCP lease so the client can show
    /// hostname and MAC per device.
    /// </summary>
    [HttpGet("Login/Active")]
    public async Task<ActionResult<IEnumerable<InternetLoginDetailsDto>>> GetActiveLogins(CancellationToken cancellationToken)
    {
      var requesterIp = HttpContext.Connection.RemoteIpAddress?.MapToIPv4() ?? IPAddress.None;

      var activeLogins = await _mediator.Send(new GetActiveLoginsQuery
      {
        UserId = GetAuthenticatedUser().Id
      }, cancellationToken);

      // Returning early skips the DHCP query when there is nothing to join, so no lease lookup is
      // sent with an empty IP list.
      if (!activeLogins.Any())
        return Ok(Enumerable.Empty<InternetLoginDetailsDto>());

      // All lease lookups go out as one request built from every login's IP, instead of one
      // request per login.
      var dhcpLeases = await _mediator.Send(new GetDhcpLeaseByIpQuery(activeLogins.Select(r => r.IpAddress)), cancellationToken);

      var result = new List<InternetLoginDetailsDto>();

      foreach (var login in activeLogins)
      {
        // Matching is by exact IP string; a login with no lease gets null here and so empty
        // strings for hostname, MAC and description, and if two leases share an IP only the first
        // is used.
        var dhcpLease = dhcpLeases.FirstOrDefault(dhcp => dhcp.Ip == login.IpAddress);

        result.Add(new InternetLoginDetailsDto
        {
          // Login info
          Id = login.Id,
          UserId = login.UserId,
          UserEmail = login.UserEmail,
          IpAddress = login.IpAddress,
          LogonTime = login.LogonTime,
          LogoutTime = login.LogoutTime,
          RemainingTimeSec = login.RemainingTimeSec,
          Status = login.Status,

          CarrierVesselId = login.CarrierVesselId,
          ThrottleBitsPerSec = login.ThrottleBitsPerSec,
          UserThrottleBitsPerSec = login.UserThrottleBitsPerSec,

          // Device info
          IsThisDevice = login.IpAddress == requesterIp.ToString(),
          Hostname = dhcpLease?.Hostname ?? string.Empty,
          MacAddress = dhcpLease?.Mac ?? string.Empty,
          Description = dhcpLease?.Description ?? string.Empty,
        });

      }

      // The list keeps the order of activeLogins, one entry per login.
      return Ok(result);
    }

    /// <summary>
    /// Gets all devices currently logged in to the network
    /// including any information related to device info
    /// Only accessible for staff with read permission on UsersGateways
    /// </summary>
    [HttpGet("Login/AllActive")]
    [CanRead(Permission.UsersGateways)]
    public async Task<ActionResult<IEnumerable<InternetLoginDetailsDto>>> GetAllActiveLogins(CancellationToken cancellationToken)
    {
      // Same join as GetActiveLogins; the only difference is that the query below has no UserId
      // set, and the endpoint needs read permission on UsersGateways.
      var requesterIp = HttpContext.Connection.RemoteIpAddress?.MapToIPv4() ?? IPAddress.None;

      // No UserId is assigned here, whereas GetActiveLogins restricts the same query to the
      // caller.
      var activeLogins = await _mediator.Send(new GetActiveLoginsQuery(), cancellationToken);

      if (!activeLogins.Any())
        return Ok(Enumerable.Empty<InternetLoginDetailsDto>());

      // One batched lease request for all active logins, as in GetActiveLogins.
      var dhcpLeases = await _mediator.Send(new GetDhcpLeaseByIpQuery(activeLogins.Select(r => r.IpAddress)), cancellationToken);

      var result = new List<InternetLoginDetailsDto>();

      foreach (var login in activeLogins)
      {
        // The first lease with the same IP string wins; a missing lease leaves the device fields
        // empty.
        var dhcpLease = dhcpLeases.FirstOrDefault(dhcp => dhcp.Ip == login.IpAddress);

        result.Add(new InternetLoginDetailsDto
        {
          // Login info
          Id = login.Id,
          UserId = login.UserId,
          UserEmail = login.UserEmail,
          IpAddress = login.IpAddress,
          LogonTime = login.LogonTime,
          LogoutTime = login.LogoutTime,
          RemainingTimeSec = login.RemainingTimeSec,
          Status = login.Status,

          CarrierVesselId = login.CarrierVesselId,
          ThrottleBitsPerSec = login.ThrottleBitsPerSec,
          UserThrottleBitsPerSec = login.UserThrottleBitsPerSec,

          // Device info
          IsThisDevice = login.IpAddress == requesterIp.ToString(),
          Hostname = dhcpLease?.Hostname ?? string.Empty,
          MacAddress = dhcpLease?.Mac ?? string.Empty,
          Description = dhcpLease?.Description ?? string.Empty,
        });
      }

      // The list keeps the order of activeLogins.
      return Ok(result);
    }

    /// <summary>
    /// Checks whether the caller is logged in from the given address, or from the connection
    /// address when none is supplied.
    /// </summary>
    [HttpGet("Login/IsLoggedIn")]
    public async Task<IActionResult> IsLoggedIn([FromQuery, IsValidIpV4Address] string ipAddress, CancellationToken cancellationToken)
    {
      // IsValidIpV4Address validates ipAddress when it is present; when it is absent, the caller's
      // own connection address is checked.
      var result = await _mediator.Send(new IsLoggedInQuery
      {
        UserId = GetAuthenticatedUser().Id,
        IpAddress = ipAddress ?? HttpContext.Connection.RemoteIpAddress.MapToIPv4().ToString()
      }, cancellationToken);

      // A null handler result is sent as a plain false body with status 200; otherwise the
      // handler's object is returned as it is.
      if (result == null)
        return Ok(false);

      return Ok(result);
    }

    /// <summary>
    /// Unlike IsLoggedIn, this ignores the user and asks whether any login exists for the caller's
    /// connection address.
    /// </summary>
    [HttpGet("Login/IsSomeoneLoggedIn")]
    public async Task<ActionResult<SomeoneLoggedInDto>> IsSomeoneLoggedIn(CancellationToken cancellationToken)
    {
      var result = await _mediator.Send(new IsSomeoneLoggedInQuery
      {
        IpAddress = HttpContext.Connection.RemoteIpAddress.MapToIPv4().ToString()
      }, cancellationToken);

      // A null result becomes a false body with status 200, so clients get a 200 response either
      // way.
      if (result == null)
        return Ok(false);

      return Ok(result);
    }

    /// <summary>
    /// Renews the caller's session for the given IP, or for the connection IP when none is given;
    /// the result is a nullable id.
    /// </summary>
    [HttpPost("Login/Renew")]
    public Task<ActionResult<long?>> Renew([FromQuery, IsValidIpV4Address] string ipAddress, CancellationToken cancellationToken)
    {
      return SendCommand<long?>(new RenewCommand
      {
        UserId = GetAuthenticatedUser().Id,
        IpAddress = ipAddress ?? HttpContext.Connection.RemoteIpAddress.MapToIPv4().ToString()
      }, cancellationToken);
    }

    /// <summary>
    /// Starts a session for the caller on an IP, optionally through a chosen gateway and with a
    /// throttle value that is passed on unchanged.
    /// </summary>
    [HttpPost("Login")]
    public async Task<ActionResult<long?>> Login([FromQuery, IsValidIpV4Address] string ipAddress, [FromQuery] long? carrierVesselId, [FromQuery] long? throttleBitsPerSec, CancellationToken cancellationToken)
    {
      // The gateway check runs only when carrierVesselId is supplied; without it, the command is
      // sent with a null gateway and no check.
      if (carrierVesselId.HasValue)
      {
        var gateways = await _mediator.Send(new GetAllowedLoginGatewaysQuery
        {
          User = GetAuthenticatedUser(),
        }, cancellationToken);

        // For example, a request for gateway 7 is accepted only if 7 is among the ids returned for
        // this user; otherwise the request ends with 400 before any login command is sent.
        bool hasAccess = gateways.Any(g => g.Id == carrierVesselId.Value);
        if (!hasAccess)
          return BadRequest("Invalid gateway provided");
      }

      // The command is sent only after the gateway check passes, and its result is returned
      // unchanged.
      var result = await SendCommand<long?>(new InternetLoginCommand
      {
        UserId = GetAuthenticatedUser().Id,
        IpAddress = ipAddress ?? HttpContext.Connection.RemoteIpAddress.MapToIPv4().ToString(),
        CarrierVesselId = carrierVesselId,
        ThrottleBitsPerSec = throttleBitsPerSec,
      }, cancellationToken);

      return result;
    }

    /// <summary>
    /// The handler returns a (dto, error) pair; an error becomes a ProblemDetails response carrying
    /// the error message, otherwise the dto is returned.
    /// </summary>
    [HttpGet("TermsAndConditions")]
    public async Task<ActionResult<TermsAndConditionsDto>> GetTermsAndConditions(CancellationToken cancellationToken)
    {
      var (dto, error) = await _mediator.Send(new GetTermsAndConditionsQuery(), cancellationToken);
      if (error != null)
        return Problem(error.Message);

      return Ok(dto);
    }

    /// <summary>
    /// Records that the caller accepts the given terms revision, first with the cloud service
    /// resolved from DI and then locally through a mediator command.
    /// </summary>
    [HttpPut("TermsAndConditions")]
    public async Task<IActionResult> AcceptTermsAndConditions([FromQuery] string revision, [FromServices] ITermsAndConditionsCloudService termsAndConditionsCloudService, CancellationToken cancellationToken)
    {
      // The user id is read once, so both the cloud and the local acceptance use the same id.
      var userId = GetAuthenticatedUser().Id;

      // accept on CLOUD first before local
      await termsAndConditionsCloudService.Accept(userId, revision, cancellationToken);

      // now accept on EDGE
      var result = await SendCommand(new AcceptTermsAndConditions(userId, revision), cancellationToken);

      // If the cloud Accept call throws, this method stops before the local command, so a revision
      // is never stored locally without the cloud call having returned first.
      return result;
    }

    /// <summary>
    /// Ends the caller's session on ipAddress, or on the connection IP when none is given;
    /// RequesterIpAddress is always the connection IP, so the handler can tell whose device asked.
    /// </summary>
    [HttpPost("Login/Logout")]
    public Task<ActionResult<bool?>> Logout([FromQuery, IsValidIpV4Address] string ipAddress, CancellationToken cancellationToken)
    {
      return SendCommand<bool?>(new LogoutCommand
      {
        UserId = GetAuthenticatedUser().Id,
        IpAddress = ipAddress ?? HttpContext.Connection.RemoteIpAddress.MapToIPv4().ToString(),
        RequesterIpAddress = HttpContext.Connection.RemoteIpAddress.MapToIPv4().ToString(),
      }, cancellationToken);
    }

    /// <summary>
    /// Lets staff with write permission on UsersGateways log out any user by id; apart from the
    /// user id, the command is built the same way as in Logout.
    /// </summary>
    [HttpPost("Login/Logout/User/{userId}")]
    [CanWrite(Permission.UsersGateways)]
    public Task<ActionResult<bool?>> LogoutUser(long userId, [FromQuery, IsValidIpV4Address] string ipAddress, CancellationToken cancellationToken)
    {
      return SendCommand<bool?>(new LogoutCommand
      {
        UserId = userId,
        IpAddress = ipAddress ?? HttpContext.Connection.RemoteIpAddress.MapToIPv4().ToString(),
        RequesterIpAddress = HttpContext.Connection.RemoteIpAddress.MapToIPv4().ToString(),
      }, cancellationToken);
    }

    #endregion

    #region Quota

    /// <summary>
    /// Quota overview for the authenticated user only.
    /// </summary>
    [HttpGet("Quota/Overview")]
    public Task<ActionResult<OverviewDto>> GetOverview(CancellationToken cancellationToken)
    {
      return SendQuery<OverviewDto>(new GetOverviewQuery
      {
        UserId = GetAuthenticatedUser().Id
      }, cancellationToken);
    }

    /// <summary>
    /// Needs read permission on UsersQuota; the users filter, offset and maxSize are passed
    /// through, and an absent paging value binds as 0.
    /// </summary>
    [HttpGet("Quota/Users")]
    [CanRead(Permission.UsersQuota)]
    public Task<ActionResult<IEnumerable<QuotaUserDto>>> GetUsers([FromQuery] IEnumerable<long> users, [FromQuery] int offset, [FromQuery] int maxSize, CancellationToken cancellationToken)
    {
      return SendQuery<IEnumerable<QuotaUserDto>>(new GetUsersThatCanPurchaseQuery
      {
        Users = users,
        Offset = offset,
        MaxSize = maxSize
      }, cancellationToken);
    }

    /// <summary>
    /// The caller's own transactions in a date range; UserId always comes from the token, never
    /// from the request.
    /// </summary>
    [HttpGet("Quota/Transactions")]
    [Authorize]
    public Task<ActionResult<IEnumerable<TransactionDto>>> GetTransactions(
      [FromQuery] DateTime fromDate,
      [FromQuery] DateTime toDate,
      [FromQuery] int offset,
      [FromQuery] int maxSize,
      CancellationToken cancellationToken)
    {
      return SendQuery<IEnumerable<TransactionDto>>(new GetTransactionsQuery
      {
        UserId = GetAuthenticatedUser().Id,
        FromDate = fromDate,
        ToDate = toDate,
        Offset = offset,
        MaxSize = maxSize
      }, cancellationToken);
    }

    /// <summary>
    /// Returns transactions across users with no UserId filter and needs read permission on
    /// UsersGateways.
    /// </summary>
    [HttpGet("Quota/Admin/Transactions")]
    [CanRead(Permission.UsersGateways)]
    public Task<ActionResult<IEnumerable<AdminTransactionDto>>> GetAdminTransactions(
      [FromQuery] DateTime fromDate,
      [FromQuery] DateTime toDate,
      [FromQuery] int offset,
      [FromQuery] int maxSize,
      CancellationToken cancellationToken)
    {
      return SendQuery<IEnumerable<AdminTransactionDto>>(new GetAdminTransactionsQuery
      {
        FromDate = fromDate,
        ToDate = toDate,
        Offset = offset,
        MaxSize = maxSize
      }, cancellationToken);
    }

    /// <summary>
    /// Both dates are optional and passed as null when absent; includeDeleted defaults to false, so
    /// deleted users are left out unless they are asked for explicitly.
    /// </summary>
    [HttpGet("Quota/Transactions/Detailed")]
    [CanRead(Permission.UsersQuota)]
    public Task<ActionResult<IEnumerable<QuotaTransactionDetailsDto>>> GetTransactionsForAllUsers(
      [FromQuery] DateTime? fromDate,
      [FromQuery] DateTime? toDate,
      [FromQuery] bool? includeDeleted,
      CancellationToken cancellationToken)
    {
      return SendQuery<IEnumerable<QuotaTransactionDetailsDto>>(new GetQuotaTransactionDetailsQuery
      {
        FromDate = fromDate,
        ToDate = toDate,
        IncludeDeletedUsers = includeDeleted ?? false
      }, cancellationToken);
    }

    /// <summary>
    /// Buys quota for the caller: buyer and seller are both the logged-in user, and the call needs
    /// write permission on OwnQuota and is audited.
    /// </summary>
    [HttpPost("Quota/Purchase")]
    [Authorize]
    [CanWrite(Permission.OwnQuota)]
    [Audit("Quota purchased for logged in user", true)]
    public Task<IActionResult> PurchaseQuota([FromBody] PurchaseQuotaDto dto, CancellationToken cancellationToken)
    {
      var loggedInUser = GetAuthenticatedUser();

      // Price is set to the requested amount, so a self-purchase of 50 is recorded with amount 50
      // and price 50.
      var transactionCommand = new QuotaTransactionCommand
      {
        SellerId = loggedInUser.Id,
        BuyerId = loggedInUser.Id,
        Amount = dto.Amount,
        Price = dto.Amount,
        TransactionTypeId = 3 // purchase
      };

      return SendCommand(transactionCommand, cancellationToken);
    }

    /// <summary>
    /// Sells quota from the caller to another user; a price that differs from the amount needs an
    /// additional top-up permission.
    /// </summary>
    [HttpPost("Quota/Sell")]
    [Authorize]
    [CanWrite(Permission.UsersQuota)]
    [Audit("Quota sold to a user", true)]
    public async Task<IActionResult> SellQuota([FromBody] SellQuotaDto sellQuotaDto, CancellationToken cancellationToken)
    {
      // For example, amount 100 with price 100 goes straight through, while amount 100 with price
      // 80 requires read-write on UsersQuotaTopUp or the request gets 403.
      if (sellQuotaDto.Amount != sellQuotaDto.Price)
      {
        // This check is asynchronous and runs before any command is built, so a forbidden request
        // never reaches the transaction handler.
        var hasPermission = await HasPermission(Permission.UsersQuotaTopUp, PermissionLevel.ReadWrite, cancellationToken);
        if (!hasPermission)
          return Forbid();
      }

      // The caller is recorded as seller, and a missing price falls back to the amount.
      var transactionCommand = new QuotaTransactionCommand
      {
        SellerId = GetAuthenticatedUser().Id,
        BuyerId = sellQuotaDto.BuyerId,
        Amount = sellQuotaDto.Amount,
        Price = sellQuotaDto.Price ?? sellQuotaDto.Amount,
        TransactionTypeId = 2 // sell
      };

      var result = await SendCommand(transactionCommand, cancellationToken);

      return result;
    }

    /// <summary>
    /// Returns carrier quota information for the user and address; when ipAddress is null or empty,
    /// it falls back to a fixed literal address.
    /// </summary>
    [HttpGet("Quota/Carrier")]
    public async Task<ActionResult<QuotaCarrierDto>> GetCarrierQuotaInformation([FromQuery] long? carrierId, [FromQuery, IsValidIpV4Address] string ipAddress, CancellationToken cancellationToken)
    {
      if (string.IsNullOrEmpty(ipAddress))
        ipAddress = "203.0.113.10";

      var loggedInUser = GetAuthenticatedUser();
      // Both the optional carrierId and the resolved ipAddress go to the handler together with the
      // full user object.
      var (result, error) = await _mediator.Send(new GetCarrierQuotaInfoQuery
      {
        User = loggedInUser,
        CarrierId = carrierId,
        IpAddress = ipAddress,
      }, cancellationToken);

      // A handler error is sent as a false body with status 200, not as an error status, so
      // clients must check the body type.
      if (error != null)
        return Ok(false);

      return Ok(result);
    }

    /// <summary>
    /// Sent through SendCommand without a type argument, so the handler's outcome is turned into a
    /// plain IActionResult.
    /// </summary>
    [HttpGet("Quota/IsEverythingOk")]
    public Task<IActionResult> IsEverythingOk(CancellationToken cancellationToken)
    {
      return SendCommand(new IsEverythingOkQuery
      {
        User = GetAuthenticatedUser()
      }, cancellationToken);
    }

    /// <summary>
    /// Sets the caller's IP timeout to the given value, which is passed on without checks here.
    /// </summary>
    [Authorize]
    [HttpPost("Quota/Timeout")]
    public Task<IActionResult> SetInternetTimeout([FromQuery] int ipTimeout, CancellationToken cancellationToken)
    {
      return SendCommand(new InternetTimeoutCommand
      {
        UserId = GetAuthenticatedUser().Id,
        IpTimeout = ipTimeout,
      }, cancellationToken);
    }

    /// <summary>
    /// Reads back the caller's stored IP timeout as an int.
    /// </summary>
    [Authorize]
    [HttpGet("Quota/Timeout")]
    public Task<ActionResult<int>> GetInternetTimeout(CancellationToken cancellationToken)
    {
      return SendCommand<int>(new GetInternetTimeoutQuery
      {
        UserId = GetAuthenticatedUser().Id,
      }, cancellationToken);
    }

    /// <summary>
    /// Returns a bool for the caller from the timeout configuration query.
    /// </summary>
    [Authorize]
    [HttpGet("Quota/TimeoutConfig")]
    public Task<ActionResult<bool>> GetInternetTimeoutConfig(CancellationToken cancellationToken)
    {
      return SendCommand<bool>(new GetInternetTimeoutConfigQuery
      {
        UserId = GetAuthenticatedUser().Id,
      }, cancellationToken);
    }

    /// <summary>
    /// Reports whether the caller may still top up, based on the caller's stored top-up disable
    /// date.
    /// </summary>
    [HttpGet("Quota/IsTopUpAllowed")]
    public async Task<ActionResult<IsTopUpAllowedDto>> IsTopUpAllowed(CancellationToken cancellationToken)
    {
      var user = GetAuthenticatedUser();
      // If no authenticated user is found, the response is 401 before the query is sent.
      if (user == null)
        return Unauthorized();

      var result = await _mediator.Send(new GetDisableTopUpAfterDate
      {
        UserId = user.Id,
      }, cancellationToken);
      // The handler's dto is returned directly and wrapped into ActionResult by implicit
      // conversion.
      return result;
    }

    /// <summary>
    /// Same query as IsTopUpAllowed, but for any userId, and it needs write permission on
    /// UsersQuota; the caller is only checked for presence.
    /// </summary>
    [HttpGet("Quota/IsTopUpAllowedForUser")]
    [CanWrite(Permission.UsersQuota)]
    public async Task<ActionResult<IsTopUpAllowedDto>> IsTopUpAllowedForUser([FromQuery] long userId, CancellationToken cancellationToken)
    {
      var user = GetAuthenticatedUser();
      if (user == null)
        return Unauthorized();

      var result = await _mediator.Send(new GetDisableTopUpAfterDate
      {
        UserId = userId,
      }, cancellationToken);
      return result;
    }

    /// <summary>
    /// Sets one disable-after date on every listed user in a single command.
    /// </summary>
    [HttpPut("Quota/TopUpDisableDate")]
    [CanWrite(Permission.UsersQuota)]
    public async Task<IActionResult> SetTopUpDisableDate([FromBody] SetQuotaTopUpDisableDateDto dto, CancellationToken cancellationToken)
    {
      var user = GetAuthenticatedUser();
      if (user == null)
        return Unauthorized();

      var result = await SendCommand(new IxdeTec.Ship.API.Controllers.Internet.Quota.Command.UpdateUserTopUpDisableDate
      {
        UserIds = dto.UserIds,
        DisableAfterDate = dto.DisableAfterDate
      }, cancellationToken);
      return result;
    }

    /// <summary>
    /// Uses the same command as SetTopUpDisableDate with DisableAfterDate set to null, which is how
    /// a stored date is removed for the listed users.
    /// </summary>
    [HttpDelete("Quota/TopUpDisableDate")]
    [CanWrite(Permission.UsersQuota)]
    public async Task<IActionResult> RemoveTopUpDisableDate([FromQuery] IEnumerable<long> userIds, CancellationToken cancellationToken)
    {
      var user = GetAuthenticatedUser();
      if (user == null)
        return Unauthorized();

      var result = await SendCommand(new IxdeTec.Ship.API.Controllers.Internet.Quota.Command.UpdateUserTopUpDisableDate
      {
        UserIds = userIds,
        DisableAfterDate = null
      }, cancellationToken);
      return result;
    }

    #endregion

    #region Traffic

    /// <summary>
    /// ipAddress and methodId go to the handler as given, possibly null; unlike the login
    /// endpoints, no fallback to the connection address is applied here.
    /// </summary>
    [HttpGet("Traffic/Me/Megabyte")]
    public Task<ActionResult<MegabyteUsageDto>> GetMegabyteUsage([FromQuery, IsValidIpV4Address] string ipAddress, [FromQuery] long? methodId, CancellationToken cancellationToken)
    {
      return SendCommand<MegabyteUsageDto>(new GetMegabyteUsageQuery
      {
        UserId = GetAuthenticatedUser().Id,
        MethodId = methodId,
        IpAddress = ipAddress,
      }, cancellationToken);
    }

    /// <summary>
    /// Same parameters and pass-through as the megabyte endpoint, with a null ipAddress left for
    /// the handler to resolve.
    /// </summary>
    [HttpGet("Traffic/Me/Quota")]
    public Task<ActionResult<TrafficQuotaDto>> GetTrafficQuota([FromQuery, IsValidIpV4Address] string ipAddress, [FromQuery] long? methodId, CancellationToken cancellationToken)
    {
      return SendCommand<TrafficQuotaDto>(new GetTrafficQuotaQuery
      {
        UserId = GetAuthenticatedUser().Id,
        MethodId = methodId,
        IpAddress = ipAddress,
      }, cancellationToken);
    }

    /// <summary>
    /// Time-based traffic figures for the caller, keyed only by user id.
    /// </summary>
    [HttpGet("Traffic/Me/Time")]
    public Task<ActionResult<TrafficTimeDto>> GetTrafficTime(CancellationToken cancellationToken)
    {
      return SendCommand<TrafficTimeDto>(new GetTrafficTimeQuery
      {
        UserId = GetAuthenticatedUser().Id,
      }, cancellationToken);
    }

    /// <summary>
    /// Sends the full user object rather than just the id.
    /// </summary>
    [HttpGet("Traffic/Me/DailyUsage")]
    public Task<ActionResult<DailyUsageDto>> GetDailyUsage(CancellationToken cancellationToken)
    {
      return SendCommand<DailyUsageDto>(new GetDailyUsageQuery
      {
        User = GetAuthenticatedUser(),
      }, cancellationToken);
    }

    /// <summary>
    /// ipAddress here has no IsValidIpV4Address check and falls back to the connection address
    /// mapped to IPv4.
    /// </summary>
    [HttpGet("Traffic/Me/PredictedUsage")]
    public Task<ActionResult<PredictedUsageDto>> GetPredictedUsage(string ipAddress, CancellationToken cancellationToken)
    {
      return SendCommand<PredictedUsageDto>(new GetPredictedUsageQuery
      {
        User = GetAuthenticatedUser(),
        IpAddress = ipAddress ?? HttpContext.Connection.RemoteIpAddress.MapToIPv4().ToString()
      }, cancellationToken);
    }

    /// <summary>
    /// The date range is passed through unchanged; absent dates bind as DateTime default values.
    /// </summary>
    [HttpGet("Traffic/Me/PeriodUsage")]
    public Task<ActionResult<PeriodUsageDto>> GetPeriodUsage(CancellationToken cancellationToken, [FromQuery] DateTime fromDate, [FromQuery] DateTime toDate)
    {
      return SendCommand<PeriodUsageDto>(new GetPeriodUsageQuery
      {
        User = GetAuthenticatedUser(),
        FromDate = fromDate,
        ToDate = toDate
      }, cancellationToken);
    }

    /// <summary>
    /// A nullable days value goes to the handler, so an absent value arrives as null rather than 0.
    /// </summary>
    [HttpGet("Traffic/UsagePerDay")]
    [CanRead(Permission.Gateways)]
    public Task<ActionResult<IEnumerable<TrafficUsageDto>>> GetTrafficUsagePerDay([FromQuery] int? days, CancellationToken cancellationToken)
    {
      return SendQuery<IEnumerable<TrafficUsageDto>>(new GetTrafficUsagePerDayQuery
      {
        Days = days
      }, cancellationToken);
    }

    /// <summary>
    /// Gateway-wide hourly traffic with no parameters; it needs read permission on Gateways.
    /// </summary>
    [HttpGet("Traffic/UsagePerHour")]
    [CanRead(Permission.Gateways)]
    public Task<ActionResult<IEnumerable<TrafficUsageDto>>> GetTrafficUsagePerHour(CancellationToken cancellationToken)
    {
      return SendQuery<IEnumerable<TrafficUsageDto>>(new GetTrafficUsagePerHourQuery(), cancellationToken);
    }

    /// <summary>
    /// Usage grouped per gateway; it needs read permission on UsersGateways.
    /// </summary>
    [HttpGet("Traffic/UsagePerGateway")]
    [CanRead(Permission.UsersGateways)]
    public Task<ActionResult<IEnumerable<GatewayUsageDto>>> GetUsagePerGateway(CancellationToken cancellationToken)
    {
      return SendQuery<IEnumerable<GatewayUsageDto>>(new GetUsagePerGatewayQuery(), cancellationToken);
    }

    /// <summary>
    /// Paged and filtered per-user usage report; each filter is optional, and maxSize defaults to 0
    /// when it is not given.
    /// </summary>
    [HttpGet("Traffic/UsagePerUser")]
    [CanRead(Permission.UsersGateways)]
    public Task<ActionResult<UserUsageReportDto>> GetUsagePerUser(
      CancellationToken cancellationToken,
      [FromQuery] long? gatewayId = null,
      [FromQuery] string? search = null,
      [FromQuery] UsageAttribution[]? attributedTo = null,
      [FromQuery] Application.Dtos.Shared.RowStatus[]? userStatus = null,
      [FromQuery] bool? onHire = null,
      [FromQuery] int offset = 0,
      [FromQuery] int maxSize = 0,
      [FromQuery] UserUsageSortBy? sortBy = null,
      [FromQuery] bool? descending = null
    )
    {
      var query = new GetUsagePerUserQuery
      {
        GatewayId = gatewayId,
        Search = search,
        AttributedTo = attributedTo,
        UserStatuses = userStatus,
        OnHire = onHire,
        Offset = offset,
        MaxSize = maxSize,
      };

      // SortBy and Descending are assigned only when supplied, so otherwise the query object's own
      // defaults stay in place.
      if (sortBy.HasValue)
        query.SortBy = sortBy.Value;

      if (descending.HasValue)
        query.Descending = descending.Value;

      return SendQuery<UserUsageReportDto>(query, cancellationToken);
    }

    #endregion
  }
}
