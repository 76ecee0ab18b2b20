/*
 * Turns exceptions from controller actions into HTTP replies. A ClientDomainException is logged as
 * a warning and returned as 400 with its message; anything else is logged as an error and returned
 * as 500 with a generic message, plus the full exception text only when the host runs in
 * Development.
 */
using LanvoTec.Client.API.Infrastructure.ActionResults;
using LanvoTec.Client.API.Infrastructure.Exceptions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;

namespace LanvoTec.Client.API.Infrastructure.Filters;

public class HttpGlobalExceptionFilter : IExceptionFilter
{
    private readonly IWebHostEnvironment _environment;
    private readonly ILogger<HttpGlobalExceptionFilter> _logger;

    public HttpGlobalExceptionFilter(IWebHostEnvironment env, ILogger<HttpGlobalExceptionFilter> log)
    {
        _logger = log;
        _environment = env;
    }

    public void OnException(ExceptionContext context)
    {
        // The exception's HResult becomes the event id, used only by the error log entry below.
        var eventId = new EventId(context.Exception.HResult);

        // The check compares exact types, so classes derived from ClientDomainException fall to
        // the 500 branch.
        if (context.Exception.GetType() == typeof(ClientDomainException))
        {
            _logger.LogWarning(context.Exception.Message);

            context.Result = new BadRequestObjectResult(context.Exception.Message);
            context.HttpContext.Response.StatusCode = 400;
        }
        else
        {

            _logger.LogError(eventId, context.Exception, context.Exception.Message);

            var json = new JsonException { Messages = new[] { "An error ocurred." } };

            if (_environment.IsDevelopment())
            {
                json.Exception = context.Exception.ToString();
            }

            context.Result = new InternalServerErrorObjectResult(json);
            context.HttpContext.Response.StatusCode = 500;
        }

        // Marking it handled stops MVC from rethrowing, so the Result set above is what the client
        // receives.
        context.ExceptionHandled = true;
    }

    private class JsonException
    {
        public object Exception { get; set; }
        public string[] Messages { get; set; }
    }
}
