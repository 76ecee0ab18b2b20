/*
 * Adds the exception logging middleware, which only sees exceptions from components registered
 * after it.
 */
using Microsoft.AspNetCore.Builder;

namespace LanvoTec.Middlewares;

public static class ExceptionLoggingMiddlewareExtensions
{
    public static void UseExceptionLoggingMiddleware(this IApplicationBuilder app)
    {
        app.UseMiddleware<ExceptionLoggingMiddleware>();
    }
}
