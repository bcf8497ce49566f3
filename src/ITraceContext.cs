/*
 * Supplies the current trace id that loggers attach to each entry.
 */
namespace Lib.Log
{
    public interface ITraceContext
    {
        string TraceId { get; }
    }
}
