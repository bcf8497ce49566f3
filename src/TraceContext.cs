/*
 * Mutable holder for a trace id; the parameterless constructor leaves it null.
 */
namespace Lib.Log
{
    public class TraceContext : ITraceContext
    {
        public string TraceId { get; set; }

        public TraceContext()
        {

        }

        public TraceContext(string traceId)
        {
            TraceId = traceId;
        }
    }
}
