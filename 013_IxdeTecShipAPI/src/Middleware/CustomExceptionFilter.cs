/*
 * Turns Oracle connection failures raised by MVC actions into a logged 500 response with a
 * ProblemDetails body. Other exceptions pass through with no result set.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using Oracle.ManagedDataAccess.Client;

namespace IxdeTec.Ship.API.Middleware;

public class CustomExceptionFilter : IExceptionFilter
{
    private readonly ILogger<CustomExceptionFilter> _logger;

    public CustomExceptionFilter(ILogger<CustomExceptionFilter> logger)
    {
        _logger = logger;
    }
    
    public void OnException(ExceptionContext context)
    {
        var exception = context.Exception;
        
        if (exception is OracleException || exception.InnerException is OracleException)
        {
            // An Oracle error is handled only if its message mentions a connection timeout or it
            // wraps an inner exception. A bare OracleException with any other message returns here
            // and is left to later handling.
            if (!exception.Message.Contains("Connection request timed out") &&
                exception.InnerException == null)
            {
                return;
            }
                    
            _logger.LogError(exception.ToString());

            var title = System.Net.HttpStatusCode.InternalServerError.ToString();

            var problem = new ProblemDetails
            {
                Title = title,
                Detail = "Could not connect to database",
                Type = "https://httpstatuses.com/" + (int)System.Net.HttpStatusCode.InternalServerError,
                Status = (int)System.Net.HttpStatusCode.InternalServerError
            };

            context.Result = new ObjectResult(problem)
            {
                StatusCode = (int)System.Net.HttpStatusCode.InternalServerError
            };
        }
    }
}
