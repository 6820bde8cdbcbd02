/*
 * Configuration for status monitors that starts enabled with a 60-minute interval.
 */
using System;
using Meltavex.Configuration;

namespace Meltavex.Instrumentation
{
    public class StatusMonitorConfiguration : IntervalBasedMonitorConfiguration
    {
        public StatusMonitorConfiguration() : base()
        {
            Enabled = true;
            Interval = TimeSpan.FromMinutes(60);
        }
    }
}
