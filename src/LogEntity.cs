/*
 * Shape of one log record as serialized to JSON for the message queue. Level holds the level's
 * first letter, and ShowMessage holds the message with its exception text appended.
 */
using System;
using System.Collections.Generic;

namespace Lib.Log
{
    public class LogEntity
    {
        public string Level { get; set; }

        public string Message { get; set; }

        public string ShowMessage { get; set; }

        public List<string> Tags { get; set; }

        public Exception Exception { get; set; }

        public DateTime DateTime { get; set; }

        public string ThreadId { get; set; }

        public string ProcessId { get; set; }

        public string TraceId { get; set; }
    }
}
