/*
 * Routes the hosting framework's log output into the static Logger. Each category gets a
 * FileLogger that puts the category in front of the formatted message, adds any exception text on
 * the following lines and passes the result to Logger at the matching level. The provider holds
 * nothing, so disposing it does nothing.
 */
using Microsoft.Extensions.Logging;

namespace PriceChecker1CServer.Services
{
    /// <summary>
    /// Sends the framework's log messages to the program's log file at their level.
    /// </summary>
    public class FileLoggerProvider : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName);

        public void Dispose() { }

        private class FileLogger : ILogger
        {
            private readonly string _category;

            public FileLogger(string category) => _category = category;

            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            /// <summary>
            /// Every level except None passes here; whether a line is actually written is left to
            /// Logger.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                string message = $"{_category}: {formatter(state, exception)}";
                if (exception != null)
                {
                    message += "\n" + exception;
                }

                switch (logLevel)
                {
                    case LogLevel.Trace:
                    case LogLevel.Debug:
                        // No frame is passed, so Logger adds no method name; the category prefix
                        // names the source instead.
                        Logger.Debug(message);
                        break;
                    case LogLevel.Information:
                        Logger.Info(message);
                        break;
                    case LogLevel.Warning:
                        Logger.Warning(message);
                        break;
                    default:
                        Logger.Error(message);
                        break;
                }
            }
        }
    }
}
