using System;
using Microsoft.Extensions.Logging;

namespace Lib.Log.LoggingServices
{
    /// <summary>
    /// Keeps the trace id that was current when it was made, for every entry it writes.
    /// </summary>
    internal class ScopedLogger : ILogger
    {
        private readonly MixLogger _logger;
        private readonly string _traceId;

        public ScopedLogger(MixLogger logger)
        {
            _logger = logger;
            _traceId = logger.TraceId;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            _logger.Write(_traceId, logLevel, eventId, state, exception, formatter);
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return _logger.IsEnabled(logLevel);
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return _logger.BeginScope(state);
        }
    }
}
