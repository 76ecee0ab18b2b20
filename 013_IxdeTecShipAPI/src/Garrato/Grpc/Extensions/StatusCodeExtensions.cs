/*
 * Translates an HTTP status code into a gRPC StatusCode with a single switch expression.
 */
using System.Net;
using Grpc.Core;

namespace Garrato.Grpc.Extensions;

public static class StatusCodeExtensions
{
    /// <summary>The gRPC status of an HTTP status code; null where none corresponds.</summary>
    public static StatusCode? ToGrpcStatusCode(this HttpStatusCode statusCode)
    {
        // 200 and 204 both become OK, and 408 and 504 both become DeadlineExceeded. Any code not
        // listed, for example 502 or 301, yields null rather than a catch-all status, so each
        // caller decides what a missing match means.
        return statusCode switch
        {
            HttpStatusCode.OK or HttpStatusCode.NoContent => StatusCode.OK,
            HttpStatusCode.BadRequest => StatusCode.InvalidArgument,
            HttpStatusCode.Unauthorized => StatusCode.Unauthenticated,
            HttpStatusCode.Forbidden => StatusCode.PermissionDenied,
            HttpStatusCode.NotFound => StatusCode.NotFound,
            HttpStatusCode.Conflict => StatusCode.AlreadyExists,
            HttpStatusCode.TooManyRequests => StatusCode.ResourceExhausted,
            HttpStatusCode.NotImplemented => StatusCode.Unimplemented,
            HttpStatusCode.ServiceUnavailable => StatusCode.Unavailable,
            HttpStatusCode.GatewayTimeout or HttpStatusCode.RequestTimeout => StatusCode.DeadlineExceeded,
            HttpStatusCode.InternalServerError => StatusCode.Internal,
            _ => null
        };
    }
}
