using Microsoft.Extensions.Logging;

namespace CoreLib.DependencyInjection;

public static class LoggingBuilderExtension
{
    /// <summary>
    /// Each rule gives a category's minimum level for one sink; a message is written when any rule
    /// lets it through, so the lowest of the levels that the rules give for its category applies.
    /// </summary>
    public static ILoggingBuilder AddOverrideConfiguration(this ILoggingBuilder builder, params Func<string, LogLevel>[] rules)
    {
        builder.SetMinimumLevel(LogLevel.Trace);
        return builder.AddFilter((category, level) =>
            level != LogLevel.None && rules.Any(rule => level >= rule(category ?? string.Empty)));
    }
}
