/*
 * Adapts Microsoft.Extensions.Logging to log4net: the provider caches one wrapper per category
 * name, each around the log4net logger of that name in this assembly's repository. Each LogLevel
 * maps to the nearest log4net level, with Trace folded into Debug and None never enabled.
 */
using System.Collections.Concurrent;

using log4net;

using Microsoft.Extensions.Logging;

namespace Lornetec.HttpListener.Create;

/// <summary>
/// Send <see cref="ILogger"/> output to log4net, one log4net logger per
/// category.
///
/// Messages are handed to log4net as they are, never as format strings, so
/// braces in a message are logged unchanged.
/// </summary>
public sealed class Log4NetLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// Ordinal keys, so categories that differ only in case get separate loggers.
    /// </summary>
    private readonly ConcurrentDictionary<string, ILogger> _loggers =
        new(StringComparer.Ordinal);

    public ILogger CreateLogger(string categoryName) =>
        _loggers.GetOrAdd(
            categoryName,
            name => new Log4NetLogger(LogManager.GetLogger(typeof(Log4NetLoggerProvider).Assembly, name)));

    /// <summary>
    /// Only empties the cache; loggers already handed out keep their ILog and still write.
    /// </summary>
    public void Dispose() =>
        _loggers.Clear();

    private sealed class Log4NetLogger(ILog log) : ILogger
    {
        /// <summary>
        /// Scopes are not recorded; callers get null, which a using statement accepts.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel switch
        {
            LogLevel.Trace or LogLevel.Debug => log.IsDebugEnabled,
            LogLevel.Information => log.IsInfoEnabled,
            LogLevel.Warning => log.IsWarnEnabled,
            LogLevel.Error => log.IsErrorEnabled,
            LogLevel.Critical => log.IsFatalEnabled,
            _ => false,
        };

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Checked first so the formatter runs only for levels log4net will write.
            if (!IsEnabled(logLevel))
                return;

            string message = formatter(state, exception);
            // Mirrors IsEnabled, so LogLevel.None never gets here and no default case is needed.
            switch (logLevel)
            {
                case LogLevel.Trace or LogLevel.Debug:
                    log.Debug(message, exception);
                    break;
                case LogLevel.Information:
                    log.Info(message, exception);
                    break;
                case LogLevel.Warning:
                    log.Warn(message, exception);
                    break;
                case LogLevel.Error:
                    log.Error(message, exception);
                    break;
                case LogLevel.Critical:
                    log.Fatal(message, exception);
                    break;
            }
        }
    }
}
