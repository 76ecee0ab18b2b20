/*
 * Logger extensions that write fixed-format entry messages, with handler entry logged at Debug
 * level and action entry at Information level.
 */
using Microsoft.Extensions.Logging;

namespace IxdeTec.Ship.Application.Infrastructure.Logging;

public static class CommonLog
{
    public static void OnHandlerEnter<T>(this ILogger<T> logger, string handler)
    {
        // The string is interpolated before the call, so it is built even when Debug logging is
        // disabled.
        logger.LogDebug($"Entered handler '{handler}'");
    }

    public static void OnActionEnter<T>(this ILogger<T> logger, string action)
    {
        logger.LogInformation($"Entered Action '{action}'");
    }
}
