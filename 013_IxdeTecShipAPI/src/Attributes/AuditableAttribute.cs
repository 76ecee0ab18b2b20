/*
 * Records a user-activity entry for action methods marked with Audit, which builds an
 * AuditableAttribute whose logger and mediator come from dependency injection. After the action
 * runs, OnActionExecutionAsync keeps the action's arguments in a field. After the result runs,
 * OnResultExecutionAsync checks the status code and authentication type, then sends a
 * LogUserActivityCommand through MediatR. Arguments pass through a JSON round trip so that keys
 * named password are masked before storage, inside nested objects and inside objects held in
 * arrays.
 */
namespace IxdeTec.Ship.API.Attributes
{
    using IxdeTec.Ship.Application.Domain.UserActivity.Commands;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Controllers;
    using Microsoft.AspNetCore.Mvc.Filters;
    using MediatR;
    using Microsoft.Extensions.Logging;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Threading;
    using System.Threading.Tasks;

    [AttributeUsage(AttributeTargets.Method)]
    public class Audit : TypeFilterAttribute
    {
        /// <remarks>
        /// isMandatory, saveInCloud and isSpecificationOptional are taken from the callers' marks;
        /// the user-activity entry is the same for each.
        /// </remarks>
        public Audit(string description, bool storeRequestArguments = true, bool isMandatory = false,
            bool saveInCloud = false, bool isSpecificationOptional = false) : base(typeof(AuditableAttribute))
        {
            // Only these two values reach the filter; TypeFilterAttribute matches them to its
            // string and bool constructor parameters.
            Arguments = new object[] { description, storeRequestArguments };
        }
    }

    public class AuditableAttribute : ActionFilterAttribute
    {
        private readonly ILogger<AuditableAttribute> _logger;
        private readonly IMediator _mediator;

        private readonly string _description;
        private readonly bool _includeRequestAttributesInAudit;
        /// <summary>
        /// State shared by the two hooks: it is set in OnActionExecutionAsync and read in
        /// AfterResultAsync. It stays empty when storeRequestArguments is false, so an empty
        /// argument string is stored. TypeFilterAttribute filters are not reusable by default, so
        /// each request gets its own instance and its own dictionary.
        /// </summary>
        private IDictionary<string, object> _argumentsToBeIncludedInAuditLogs = new Dictionary<string, object>();
        /// <summary>
        /// Example: GET on action Details of controller Vessels gives "GET Vessels/Details".
        /// Without a controller descriptor the names are replaced by nothing, giving "GET /".
        /// </summary>
        private readonly string _endpointTemplate = "{method} {controller}/{action}";
        private static readonly JsonSerializerOptions _jsonSerializerOptions = new()
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault
        };

        public AuditableAttribute(ILogger<AuditableAttribute> logger, IMediator mediator, string description, bool storeRequestArguments)
        {
            _logger = logger;
            _mediator = mediator;
            _description = description;
            _includeRequestAttributesInAudit = storeRequestArguments;
        }


        /// <summary>
        /// Runs after the result, so the final status code is known. Only 200 and 204 produce an
        /// entry; every other code, 201 included, falls through the switch with no entry.
        /// Exceptions inside the try are logged and not rethrown, so the response is unaffected.
        /// </summary>
        private async Task AfterResultAsync(ResultExecutedContext filterContext)
        {
            var httpContext = filterContext.HttpContext;

            switch (httpContext.Response.StatusCode)
            {
                case StatusCodes.Status200OK:
                case StatusCodes.Status204NoContent:
                    // A missing user or identity also yields null here, so such requests are
                    // skipped like any login that is not Bearer.
                    if (httpContext?.User?.Identity?.AuthenticationType != "Bearer")
                    {
                        _logger.LogInformation("The current user is logged in without using oauth. Skip logging user activity");
                        return;
                    }

                    try
                    {
                        var request = httpContext.Request;
                        var controllerActionDescriptor = filterContext.ActionDescriptor as ControllerActionDescriptor;
                        var endpointName = _endpointTemplate.Replace("{method}", request.Method).Replace("{controller}", controllerActionDescriptor?.ControllerName).Replace("{action}", controllerActionDescriptor?.ActionName);
                        var requestAttributeJsonString = SerializeRequestArguments();
                        var authHeader = httpContext.Request.Headers.Authorization;
                        var applicationAuditCreated = await _mediator.Send(new LogUserActivityCommand(endpointName, _description, requestAttributeJsonString, authHeader));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error occurred while logging user activity");
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns an empty string when nothing was captured. Otherwise the first serialize and
        /// deserialize turn every argument, whatever its type, into a JsonElement inside a
        /// Dictionary&lt;string, object&gt;. SanitizeJson can then walk that dictionary by key
        /// before the final indented serialization.
        /// </summary>
        private string SerializeRequestArguments()
        {
            if (!_argumentsToBeIncludedInAuditLogs.Any())
            {
                return string.Empty;
            }
            var JsonAsString = JsonSerializer.Serialize(_argumentsToBeIncludedInAuditLogs, _jsonSerializerOptions);
            var obj = JsonSerializer.Deserialize<Dictionary<string, object>>(JsonAsString);
            if (obj == null)
            {
                return string.Empty;
            }
            SanitizeJson(obj);
            var sanitizedJsonAsString = JsonSerializer.Serialize(obj, _jsonSerializerOptions);

            return sanitizedJsonAsString;
        }

        /// <summary>
        /// Masks in place. JsonElement values are first converted to dictionaries, lists and
        /// scalars so that nested objects can be searched the same way. For example,
        /// {"user":{"Password":"x"}} becomes {"user":{"Password":"*****"}}.
        /// </summary>
        private void SanitizeJson(IDictionary<string, object> dictionary)
        {
            // A copy of the keys is iterated because values are reassigned inside the loop.
            var keys = dictionary.Keys.ToList();
            foreach (var key in keys)
            {
                // Only the whole key counts, compared without regard to case: "PASSWORD" is
                // masked, "newPassword" is not.
                if (key.Equals("password", StringComparison.OrdinalIgnoreCase))
                {
                    dictionary[key] = "*****";
                    continue;
                }

                if (dictionary[key] is JsonElement element)
                {
                    dictionary[key] = ConvertJsonElement(element);
                }

                if (dictionary[key] is IDictionary<string, object> nestedDictionary)
                {
                    SanitizeJson(nestedDictionary);
                }
                else if (dictionary[key] is List<object> list)
                {
                    // Only dictionary items in a list are searched; scalar items stay as they are.
                    foreach (var subItem in list)
                    {
                        if (subItem is IDictionary<string, object> nestedList)
                        {
                            SanitizeJson(nestedList);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recursively maps a JsonElement to Dictionary&lt;string, object&gt;, List&lt;object&gt;,
        /// string, long, double, bool or null, which are the shapes SanitizeJson tests for. Null
        /// and Undefined give null.
        /// </summary>
        private static object ConvertJsonElement(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var dictionary = new Dictionary<string, object>();
                    foreach (var property in element.EnumerateObject())
                    {
                        dictionary[property.Name] = ConvertJsonElement(property.Value);
                    }
                    return dictionary;

                case JsonValueKind.Array:
                    var list = new List<object>();
                    foreach (var item in element.EnumerateArray())
                    {
                        list.Add(ConvertJsonElement(item));
                    }
                    return list;

                case JsonValueKind.String:
                    return element.GetString();

                case JsonValueKind.Number:
                    // Example: 42 becomes the long 42, while 2.5 fails TryGetInt64 and becomes a
                    // double.
                    if (element.TryGetInt64(out var longValue))
                    {
                        return longValue;
                    }
                    if (element.TryGetDouble(out var doubleValue))
                    {
                        return doubleValue;
                    }
                    return null;

                case JsonValueKind.True:
                    return true;

                case JsonValueKind.False:
                    return false;

                default:
                    return null;
            }
        }

        /// <summary>
        /// next() is awaited first, so the arguments are read only after the action has run. When
        /// the flag is false, nothing is captured.
        /// </summary>
        public async override Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            await next();

            if (_includeRequestAttributesInAudit)
            {

                // With no CancellationToken argument, FirstOrDefault gives a default pair whose
                // Key is null, and the check below relies on that. Only the first such argument is
                // removed.
                var cancellationToken = context.ActionArguments.FirstOrDefault(x => x.Value is CancellationToken);
                if (cancellationToken.Key != null)
                {
                    // This is a new cancellation token created in the framework, only used for this controller method invocation. Therefore it will always false
                    context.ActionArguments.Remove(cancellationToken);
                }

                // The action's own argument dictionary is kept by reference and serialized later.
                _argumentsToBeIncludedInAuditLogs = context.ActionArguments;
            }
        }

        /// <summary>
        /// The ResultExecutedContext returned by next() carries the status code set by the result,
        /// which AfterResultAsync needs.
        /// </summary>
        public override async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
        {

            var resultExecutedContext = await next();

            await AfterResultAsync(resultExecutedContext);
        }
    }
}
