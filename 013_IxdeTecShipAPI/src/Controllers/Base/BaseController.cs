/*
 * Base class for API controllers that route requests through MediatR and report errors as
 * ProblemDetails bodies. Derived controllers pass queries and commands to the SendQuery and
 * SendCommand helpers, which turn the mediator's result or ErrorResult into an HTTP response. The
 * current user is read from the request's claims, and permission checks go through a mediator
 * query. Every error helper adds the request's TraceIdentifier as a correlationId extension, so
 * each error response carries an id for that request.
 */
using System.Net;
using IxdeTec.Ship.Application.Dtos.Account;
using IxdeTec.Ship.Application.Dtos.Login;
using IxdeTec.Ship.Application.Infrastructure;
using IxdeTec.Ship.Application.Infrastructure.Logging;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using IxdeTec.Ship.Application.Domain.Account.Queries;

namespace IxdeTec.Ship.API.Controllers.Base;

/// <summary>
/// Routes resolve to api/v1/ followed by the controller name without its Controller suffix.
/// </summary>
[ApiController]
[Route("api/v1/[controller]")]
[Produces("application/json")]
public abstract class BaseController : Controller
{
    protected readonly IMediator _mediator;
    private readonly ILogger<BaseController> _logger;

    protected BaseController(IMediator mediator, ILogger<BaseController> logger)
    {
        _mediator = mediator;
        _logger = logger;
    }

    /// <summary>
    /// Runs before every action of a derived controller and hands the action's display name to
    /// OnActionEnter.
    /// </summary>
    public override void OnActionExecuting(ActionExecutingContext context)
    {
        _logger.OnActionEnter(context.ActionDescriptor.DisplayName!);
    }

    #region Generic Result Builders

    /// <summary>
    /// Returns 200 with whatever the handler produced, including null. SendQueryCheckNull is the
    /// variant to use when null means not found.
    /// </summary>
    protected async Task<ActionResult<T>> SendQuery<T>(IRequest<T> query, CancellationToken cancellationToken)
    {
        var res = await _mediator.Send(query, cancellationToken);
        return Ok(res);
    }

    protected async Task<ActionResult<T>> SendQueryCheckNull<T>(IRequest<T> query, CancellationToken cancellationToken)
    {
        var res = await _mediator.Send(query, cancellationToken);
        // Only null maps to 404; empty collections or default values still return 200.
        if (res is null)
        {
            return NotFound();
        }

        return Ok(res);
    }

    /// <summary>
    /// Commands return a (result, error) pair. A non-null error wins even if a result is also set;
    /// otherwise the result, possibly null, is sent with 200.
    /// </summary>
    protected async Task<ActionResult<T>> SendCommand<T>(IRequest<(T?, ErrorResult?)> command,
        CancellationToken cancellationToken)
    {
        var (result, error) = await _mediator.Send(command, cancellationToken);
        if (error is not null)
        {
            return GetErrorResult(error);
        }

        return Ok(result);
    }

    protected async Task<IActionResult> SendCommand(IRequest<ErrorResult?> command,
        CancellationToken cancellationToken)
    {
        var error = await _mediator.Send(command, cancellationToken);
        if (error is not null)
        {
            return GetErrorResult(error);    
        }

        return Ok();
    }
    
    #endregion
    
    /// <summary>
    /// Returns false without sending a query when there is no usable user id. The mediator's
    /// numeric result is compared with the enum's underlying value, so a requested level whose
    /// value is 2 passes for a result of 2 or more.
    /// </summary>
    protected async Task<bool> HasPermission(Permission permission, PermissionLevel permissionLevel, CancellationToken cancellationToken)
    {
        var user = this.GetAuthenticatedUser();
        if (user == null)
        {
            return false;
        }
        
        var res = await _mediator.Send(new CheckAccountPermissionQuery()
        {
            AccountId = user.Id,
            Permission = permission,
        }, cancellationToken);
        return res >= (long)permissionLevel;
    }

    /// <summary>
    /// Builds the user from claims alone. The id comes from sub; the username comes from the
    /// standard name claim or else username; the email comes from the standard email claim or else
    /// email.
    /// </summary>
    protected UserDto? GetAuthenticatedUser()
    {   
        string? id = HttpContext.User.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
        string? username = HttpContext.User.Claims.FirstOrDefault(c => c.Type == System.Security.Claims.ClaimTypes.Name)?.Value ?? HttpContext.User.Claims.FirstOrDefault(c => c.Type == "username")?.Value;
        string? email = HttpContext.User.Claims.FirstOrDefault(c => c.Type == System.Security.Claims.ClaimTypes.Email)?.Value ?? HttpContext.User.Claims.FirstOrDefault(c => c.Type == "email")?.Value; 
        
        if (id is null)
        {
            return null;
        }

        // The id must be numeric. A sub of "42" gives Id 42, while a non-numeric sub such as a
        // GUID returns null, the same as a missing one.
        if (long.TryParse(id, out long idLong))
        {
            return new UserDto()
            {
                Username = username,
                Id = idLong,
                Email = email
            };
        }

        return null;
    }

    /// <summary>
    /// Maps an ErrorResult onto ProblemDetails: the enum name becomes the title and its number the
    /// status. For example, HttpStatusCode.Conflict gives title Conflict and status 409. The Errors
    /// collection is passed through under errors, and the ObjectResult's StatusCode sets the HTTP
    /// status.
    /// </summary>
    protected ObjectResult GetErrorResult(ErrorResult error)
    {
        var problem = new ProblemDetails
        {
            Title = error.StatusCode.ToString(),
            Detail = error.Message,
            Type = $"https://httpstatuses.com/{(int)error.StatusCode}",
            Status = (int)error.StatusCode
        };
        problem.Extensions.Add("correlationId", this.HttpContext.TraceIdentifier);
        problem.Extensions.Add("errors", error.Errors);
        var result = new ObjectResult(problem) { StatusCode = (int)error.StatusCode };

        return result;
    }

    /// <summary>
    /// These BadRequest and NotFound overloads hide the Controller versions, so derived controllers
    /// return ProblemDetails bodies that carry a correlationId.
    /// </summary>
    protected BadRequestObjectResult BadRequest()
    {
        var problem = new ProblemDetails
        {
            Title = HttpStatusCode.BadRequest.ToString(),
            Type = $"https://httpstatuses.com/400",
            Status = 400
        };
        problem.Extensions.Add("correlationId", this.HttpContext.TraceIdentifier);
        return BadRequest(problem);
    }

    protected BadRequestObjectResult BadRequest(string message)
    {
        var problem = new ProblemDetails
        {
            Title = HttpStatusCode.BadRequest.ToString(),
            Detail = message,
            Type = $"https://httpstatuses.com/400",
            Status = 400
        };
        problem.Extensions.Add("correlationId", this.HttpContext.TraceIdentifier);
        return BadRequest(problem);
    }
    
    protected NotFoundObjectResult NotFound()
    {
        var problem = new ProblemDetails
        {
            Title = HttpStatusCode.NotFound.ToString(),
            Type = $"https://httpstatuses.com/404",
            Status = 404
        };
        problem.Extensions.Add("correlationId", this.HttpContext.TraceIdentifier);
        return NotFound(problem);
    }

    protected NotFoundObjectResult NotFound(string message)
    {
        return NotFound(this.HttpContext, message);
    }
    
    /// <summary>
    /// Static, so code that has an HttpContext but no controller instance can produce the same 404
    /// body.
    /// </summary>
    public static NotFoundObjectResult NotFound(HttpContext context, string message)
    {
        var problem = new ProblemDetails
        {
            Title = HttpStatusCode.NotFound.ToString(),
            Detail = message,
            Type = $"https://httpstatuses.com/404",
            Status = 404
        };
        problem.Extensions.Add("correlationId", context.TraceIdentifier);
        return new NotFoundObjectResult(problem){StatusCode = 404};
    }
    
    /// <summary>
    /// Controller.Forbid returns a ForbidResult that the authentication scheme handles. This
    /// version instead writes a 403 ProblemDetails body directly.
    /// </summary>
    protected ObjectResult Forbid()
    {
        return Forbid(this.HttpContext);
    }
    
    public static ObjectResult Forbid(HttpContext context)
    {
        var problem = new ProblemDetails
        {
            Title = HttpStatusCode.Forbidden.ToString(),
            Type = $"https://httpstatuses.com/403",
            Status = 403
        };
        problem.Extensions.Add("correlationId", context.TraceIdentifier);
        return new ObjectResult(problem){StatusCode = 403};
    }
}
