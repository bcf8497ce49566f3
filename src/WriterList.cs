/*
 * Fans each write and flush out to a fixed list of writers in order. An exception from one writer
 * propagates and skips the writers after it.
 */
using System;
using System.Collections.Generic;

namespace Lib.Log
{
    internal class WriterList : IWriter
    {
        private readonly IReadOnlyList<IWriter> _writers;

        public WriterList(IReadOnlyList<IWriter> writers)
        {
            _writers = writers;
        }

        public void Write(string traceId, string categoryName, NLog.LogLevel logLevel, string msg,
            Exception ex = null)
        {
            foreach (var writer in _writers)
            {
                writer.Write(traceId, categoryName, logLevel, msg, ex);
            }
        }

        public void FlushLogs()
        {
            foreach (var writer in _writers)
            {
                writer.FlushLogs();
            }
        }
    }
}
