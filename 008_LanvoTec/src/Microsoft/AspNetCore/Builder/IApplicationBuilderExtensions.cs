/*
 * Sets up the Swagger JSON endpoint, the Swagger UI and a small middleware that serves embedded
 * styling files. UseLanvoTec only calls UseLanvoTecSwagger with no settings. The caller's delegate
 * fills a local options object, and the UI configuration reads it, with a fallback for each null
 * value. The asset middleware is added last, so it sees only requests the Swagger middlewares did
 * not answer.
 */
using System;
using System.Reflection;
using LanvoTec;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerUI;

namespace Microsoft.AspNetCore.Builder;

public static class IApplicationBuilderExtensions
{
    public static IApplicationBuilder UseLanvoTec(this IApplicationBuilder app)
    {
        app.UseLanvoTecSwagger();
        return app;
    }

    public static IApplicationBuilder UseLanvoTecSwagger(this IApplicationBuilder app, Action<Microsoft.Extensions.DependencyInjection.SwaggerUIOptions>? options = null)
    {
        app.UseSwagger(opt =>
        {
            opt.PreSerializeFilters.Add(delegate (OpenApiDocument swaggerDoc, HttpRequest httpReq)
            {
                swaggerDoc.Servers = new List<OpenApiServer>
                {
                    new OpenApiServer
                    {
                        Url = httpReq.Scheme + "://" + httpReq.Host.Value
                    }
                };
            });
        });
        // This is the project's own SwaggerUIOptions type, not the Swashbuckle one. With no
        // delegate, every property stays null and the defaults below apply.
        Microsoft.Extensions.DependencyInjection.SwaggerUIOptions s = new Microsoft.Extensions.DependencyInjection.SwaggerUIOptions();
        if (options != null)
        {
            options(s);
        }
        app.UseSwaggerUI(delegate(Swashbuckle.AspNetCore.SwaggerUI.SwaggerUIOptions c)
        {
            // An empty prefix serves the UI at the site root.
            c.RoutePrefix = s.RoutePrefix ?? string.Empty;
            c.DocumentTitle = s.DocumentTitle ?? "API v1";
            // The name here must equal the document name given to AddLanvoTecSwagger; both
            // default to "v1", e.g. "/swagger/v1/swagger.json".
            c.SwaggerEndpoint("/swagger/" + (s.Version ?? "v1") + "/swagger.json", s.DocumentTitle ?? "API v1");
            c.EnableFilter(null);
            c.EnableValidator("https://online.swagger.io/validator");
            c.DisplayRequestDuration();
            c.DocExpansion(DocExpansion.None);
            // Replaces the UI's index page with one embedded in this assembly.
            c.IndexStream = () => Assembly.GetExecutingAssembly()?.GetManifestResourceStream("LanvoTec.Resources.index.html");
            // The middleware below answers this stylesheet URL from an embedded resource.
            c.InjectStylesheet("/swagger-ui/garrato-swagger.css", "screen");
        });
        app.Use(async delegate (HttpContext context, Func<Task> next)
        {
            // EndsWith matches the asset path under any prefix. For example,
            // "/x/swagger-ui/garrato-swagger.css" is answered here too.
            if (context.Request.Path.Value.EndsWith("/swagger-ui/garrato-swagger.css"))
            {
                Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LanvoTec.Resources.garrato-swagger.css");
                await resourceStream.CopyToAsync(context.Response.Body);
            }
            else if (context.Request.Path.Value.EndsWith("/swagger-ui/garrato-logo.png"))
            {
                Stream resourceStream2 = Assembly.GetExecutingAssembly().GetManifestResourceStream("LanvoTec.Resources.garrato-logo.png");
                await resourceStream2.CopyToAsync(context.Response.Body);
            }
            else
            {
                // Every other request continues down the pipeline.
                await next();
            }
        });
        return app;
    }
}
