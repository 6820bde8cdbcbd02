/*
 * Maps an event's severity text onto a Serilog level.
 */
using Meltavex.Instrumentation;
using Serilog.Events;

namespace Meltavex.Instrumentation
{
    public static class LoggingExtentions
    {
        /// <summary>
        /// Matching is exact. Verbose is logged at Debug and Critical at Fatal, and any severity
        /// not listed falls back to Error.
        /// </summary>
        public static LogEventLevel ToLogEventLevel(this Event meltavexEvent)
        {
            if (meltavexEvent.Severity.Equals("Verbose"))
            {
                return LogEventLevel.Debug;
            }
            if (meltavexEvent.Severity.Equals("Information"))
            {
                return LogEventLevel.Information;
            }
            if (meltavexEvent.Severity.Equals("Warning"))
            {
                return LogEventLevel.Warning;
            }
            if (meltavexEvent.Severity.Equals("Error"))
            {
                return LogEventLevel.Error;
            }
            if (meltavexEvent.Severity.Equals("Critical"))
            {
                return LogEventLevel.Fatal;
            }

            return LogEventLevel.Error;

        }
    }
}
