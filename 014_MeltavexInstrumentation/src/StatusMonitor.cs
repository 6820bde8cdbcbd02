/*
 * Fixes the configuration type to StatusMonitorConfiguration and always constructs the base with
 * autoUpdate false.
 */
using Meltavex.Configuration;

namespace Meltavex.Instrumentation
{
    public abstract class StatusMonitor<StatusType> : ConfigurableStatusMonitor<StatusType,StatusMonitorConfiguration> 
    {
        public StatusMonitor(string friendlyName, IStatusProvider<StatusType> statusProvider)
            :base(friendlyName,statusProvider,false)
        { 
        }
    }
}
