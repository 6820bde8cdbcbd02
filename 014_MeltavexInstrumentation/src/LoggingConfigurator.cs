/*
 * Replaces the process-wide default Logging with one whose events go only to the global Serilog
 * logger.
 */
using System;

namespace Meltavex.Instrumentation
{
    public static class LoggingConfigurator
    {
        public static void ConfigureForUtilities()
        {
            // Nine of the fourteen properties are excluded, so log lines carry the message plus
            // Detail, Context, CallStack, Thread and Process, without titles. Audit or statistic
            // access through this manager throws.
            Logging.Default = new Logging(new InstrumentationManagerEventStoreOnly(
                new SerilogWriter(new[]
                {
                    SerilogWriter.MeltavexEventPropertyNames.Activity,
                    SerilogWriter.MeltavexEventPropertyNames.Categories,
                    SerilogWriter.MeltavexEventPropertyNames.MachineName,
                    SerilogWriter.MeltavexEventPropertyNames.Priority,
                    SerilogWriter.MeltavexEventPropertyNames.Severity,
                    SerilogWriter.MeltavexEventPropertyNames.Application,
                    SerilogWriter.MeltavexEventPropertyNames.Product,
                    SerilogWriter.MeltavexEventPropertyNames.UserName,
                    SerilogWriter.MeltavexEventPropertyNames.Version
                })));
        }
    }
}
