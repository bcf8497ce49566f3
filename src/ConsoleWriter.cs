/*
 * Prints a message and its formatted exception chain to standard output when the message's level
 * lies in an inclusive range. The trace id and category are ignored, and no time or level prefix
 * is added.
 */
using System;

namespace Lib.Log
{
    internal class ConsoleWriter : IWriter
    {
        private readonly NLog.LogLevel _minLevel;
        private readonly NLog.LogLevel _maxLevel;

        public ConsoleWriter(NLog.LogLevel minLevel, NLog.LogLevel maxLevel)
        {
            _minLevel = minLevel;
            _maxLevel = maxLevel;
        }

        public void Write(string traceId, string categoryName, NLog.LogLevel logLevel, string msg,
            Exception ex = null)
        {
            if (logLevel < _minLevel || logLevel > _maxLevel)
                return;
            Console.WriteLine(msg + Helper.GetException(ex));
        }

        public void FlushLogs()
        {
        }
    }
}
