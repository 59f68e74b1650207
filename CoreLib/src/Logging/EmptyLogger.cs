using Microsoft.Extensions.Logging;

namespace CoreLib.Logging
{
    /// <summary>
    /// A logger that writes nothing, used until the container has built the real one.
    /// </summary>
    public class EmptyLogger : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => false;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
        }
    }
}
