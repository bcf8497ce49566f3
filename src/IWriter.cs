/*
 * Contract for sinks that write NLog-level messages tagged with trace id and category.
 */
using System;
using NLog;

namespace Lib.Log
{
    internal interface IWriter
    {
        void Write(string traceId, string categoryName, LogLevel logLevel, string msg, Exception ex = null);

        void FlushLogs();
    }
}
