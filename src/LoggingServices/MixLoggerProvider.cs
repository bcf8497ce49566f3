/*
 * Logging provider that builds a fresh LogWrapper for each requested category. It hands each one
 * the single trace context injected into the provider, so all its loggers share that context.
 */
using Microsoft.Extensions.Logging;

namespace Lib.Log.LoggingServices
{
    public class MixLoggerProvider : ILoggerProvider
    {
        private readonly ITraceContext _context;

        public MixLoggerProvider(ITraceContext context)
        {
            _context = context;
        }

        public ILogger CreateLogger(string categoryName)
        {
            return Log.Create(categoryName).CreateLogger(_context);
        }

        public void Dispose()
        {
        }
    }
}
