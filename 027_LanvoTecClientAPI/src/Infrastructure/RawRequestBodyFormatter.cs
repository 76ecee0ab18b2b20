/*
 * Lets MVC bind a request body as a plain string. Requests with a text/plain content type, or with
 * none at all, are read to the end and returned as the model value. Any other content type makes
 * CanRead return false, so MVC moves on to other formatters.
 */
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Net.Http.Headers;

namespace LanvoTec.Client.API.Infrastructure;

public class RawRequestBodyFormatter : InputFormatter
{
    public RawRequestBodyFormatter()
    {
        SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse("text/plain"));
    }

    public override bool CanRead(InputFormatterContext context)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));

        var contentType = context.HttpContext.Request.ContentType;
        // Contains rather than equality, so "text/plain; charset=utf-8" also matches. A missing
        // header is accepted as well.
        if (string.IsNullOrEmpty(contentType) || contentType.Contains("text/plain")) return true;

        return false;
    }

    public override async Task<InputFormatterResult> ReadRequestBodyAsync(
        InputFormatterContext context)
    {
        var request = context.HttpContext.Request;

        var contentType = context.HttpContext.Request.ContentType;
        if (string.IsNullOrEmpty(contentType) || contentType.Contains("text/plain"))
        {
            // StreamReader defaults to UTF-8 with byte-order-mark detection; any charset parameter
            // in the header is not consulted.
            using var reader = new StreamReader(request.Body);

            var content = await reader.ReadToEndAsync();

            return await InputFormatterResult.SuccessAsync(content);
        }

        // Reached only when the content type fails the same test that CanRead applies.
        return await InputFormatterResult.FailureAsync();
    }
}
