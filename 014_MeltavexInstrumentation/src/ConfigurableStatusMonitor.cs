/*
 * Base for interval-driven monitors that, on each Process call, ask a status provider for a status
 * of a generic type and hand it to the subclass's ProcessStatus. The friendly name and provider
 * are fixed at construction, and the configuration is enabled with a 60-minute interval by
 * default.
 */
using System;
using Meltavex.Configuration;

namespace Meltavex.Instrumentation
{
    public abstract class ConfigurableStatusMonitor<StatusType,ConfigurationType> : IntervalBasedMonitor<ConfigurationType>
        where ConfigurationType : StatusMonitorConfiguration, new()
    {
        private string _friendlyName;

        /// <summary>
        /// A null provider throws at once, so Process can call it without a check.
        /// </summary>
        public ConfigurableStatusMonitor(string friendlyName, IStatusProvider<StatusType> statusProvider, bool autoUpdate)
            :base(autoUpdate)
        {
            if (statusProvider == null)
                throw new ArgumentNullException("statusProvider", "A valid status provider argument must be specified.");

            StatusProvider = statusProvider;
            _friendlyName = friendlyName;
            MyConfiguration.Enabled = true;
            MyConfiguration.Interval = TimeSpan.FromMinutes(60);
        }

        

        public override string FriendlyName
        {
            get { return _friendlyName; }
        }

        protected override string ConfigurationTypeName
        {
            get
            {
                return "Special Process Status Monitor";

            }
        }

        /// <summary>
        /// Get the process status using the status provider.
        /// </summary>
        protected override void Process()
        {
            // Whatever the provider returns, null included, is passed on unchanged; exceptions
            // from either call are not caught here.
            StatusType newstatus = StatusProvider.GetStatus();
            ProcessStatus(newstatus);
        }

        protected abstract void ProcessStatus(StatusType status);

        public IStatusProvider<StatusType> StatusProvider
        {
            get;
            private set;
        }
    }
}
