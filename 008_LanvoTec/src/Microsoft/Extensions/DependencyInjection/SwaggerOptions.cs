/*
 * Settings for the generated OpenAPI document, filled by a caller delegate at registration.
 */
using System;

namespace Microsoft.Extensions.DependencyInjection;

public class SwaggerOptions
{
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Version { get; set; }
    public string? XmlFilePath { get; set; }
}
