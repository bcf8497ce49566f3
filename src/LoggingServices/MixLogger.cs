/*
 * Adapts the Microsoft.Extensions.Logging ILogger onto a LogWrapper and stamps each entry with the
 * trace id, which is read from the trace context at call time. Log forwards to Write, which builds
 * the message text and converts the level before passing both on.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Lib.Log.LoggingServices
{
    internal class MixLogger : ILogger
    {
        private readonly LogWrapper _log;
        private readonly ITraceContext _traceContext;
        /// <summary>
        /// One shared no-op instance is returned by every BeginScope call, so scopes carry no state
        /// and nothing is allocated.
        /// </summary>
        private readonly Disposable _disposableInstance = new Disposable();

        public MixLogger(LogWrapper logWrapper, ITraceContext traceContext)
        {
            _log = logWrapper;
            _traceContext = traceContext;
        }

        public string TraceId => _traceContext.TraceId;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            Write(_traceContext.TraceId, logLevel, eventId, state, exception, formatter);
        }

        public void Write<TState>(string traceId, LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            // When no formatter is passed, the state's text followed by the exception's text is
            // used instead.
            var msg = (formatter ?? Format)(state, exception);
            _log.Write(traceId, logLevel.Convert(), msg, exception);
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return true;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return _disposableInstance;
        }

        private static string Format<TState>(TState state, Exception e)
        {
            return $"{state}{e.GetException()}";
        }

        private class Disposable : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
