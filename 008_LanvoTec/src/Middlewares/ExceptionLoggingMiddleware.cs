/*
 * ASP.NET Core middleware that wraps the rest of the request pipeline. It logs any exception
 * thrown downstream and rethrows it, so outer handlers still see it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Middlewares;

public class ExceptionLoggingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<ExceptionLoggingMiddleware> _logger;

    public ExceptionLoggingMiddleware(RequestDelegate next, ILogger<ExceptionLoggingMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext httpContext)
    {
        try
        {
            await _next(httpContext);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error happened.");
            // A bare throw keeps the original stack trace.
            throw;
        }
    }
}
