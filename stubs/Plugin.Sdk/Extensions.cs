// Stand-in for the maker's Plugin.Sdk, which is not served: time spans from ints, and loggers
// whose events are kept from Sentry (there is no Sentry here, so the event is only marked).
using System;
using Serilog;

namespace Plugin.Sdk.Extensions;

/// <summary>
/// Time spans from whole numbers.
/// </summary>
public static class IntExtension
{
    public static TimeSpan Minutes(this int value) => TimeSpan.FromMinutes(value);

    public static TimeSpan Seconds(this int value) => TimeSpan.FromSeconds(value);
}

/// <summary>
/// Logger extensions.
/// </summary>
public static class LoggerExtension
{
    /// <summary>
    /// Marks the events of the logger it returns as not to be sent to Sentry.
    /// </summary>
    public static ILogger WithoutSentry(this ILogger logger) => logger.ForContext("WithoutSentry", true);
}
