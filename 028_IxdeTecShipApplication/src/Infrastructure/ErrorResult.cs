/*
 * Describes a service error with an HTTP status, a message and per-field error lists, and supplies
 * factory helpers. Null stands for success. The generic helpers return a (result, error) tuple,
 * and callers check the error slot: when it is null the result is valid, and otherwise the result
 * is default.
 */
using System.Net;

namespace IxdeTec.Ship.Application.Infrastructure;

public class ErrorResult
{
    public ErrorResult(HttpStatusCode statusCode, string message)
    {
        StatusCode = statusCode;
        Message = message;
        Errors = new Dictionary<string, string[]>();
    }

    public ErrorResult(int? status, string? detail)
    {
        // With a null status, StatusCode keeps the enum default of 0.
        if (status != null)
        {
            // The integer is cast as it is, so a value such as 999 becomes an unnamed
            // HttpStatusCode.
            StatusCode = (HttpStatusCode)status;
        }

        Message = detail;
        Errors = new Dictionary<string, string[]>();
    }

    public ErrorResult(int? status, string? detail, IDictionary<string, string[]> errors)
    {
        if (status != null)
        {
            StatusCode = (HttpStatusCode)status;
        }

        Message = detail;
        // The given dictionary is stored by reference, so the caller's later changes show through;
        // the other constructors start with an empty dictionary.
        Errors = errors;
    }

    public HttpStatusCode StatusCode { get; }

    public string? Message { get; }

    public IDictionary<string, string[]> Errors { get; }

    public static ErrorResult? Success()
    {
        return null;
    }

    public static (T?, ErrorResult?) Success<T>(T? result)
    {
        return (result, null);
    }

    public static ErrorResult Failure(HttpStatusCode statusCode, string message)
    {
        return new ErrorResult(statusCode, message);
    }

    public static (T?, ErrorResult?) Failure<T>(HttpStatusCode statusCode, string message)
    {
        // The result slot holds default(T), for example null for reference types or 0 for int.
        return (default, new ErrorResult(statusCode, message));
    }

    public static (T?, ErrorResult?) Failure<T>(ErrorResult serviceError)
    {
        return (default, serviceError);
    }
}
