/*
 * Caller settings for the Swagger UI. Null values fall back to defaults.
 */
using System;

namespace Microsoft.Extensions.DependencyInjection;
public class SwaggerUIOptions
{
    public string? DocumentTitle { get; set; }
    public string? RoutePrefix { get; set; }
    public string? Version { get; set; }
}
