/*
 * Logs a statistic reporting a process's last heartbeat, read from a status provider. The
 * constructor rejects a null provider and configures the monitor as enabled with a five-minute
 * interval. Each Process call takes a status snapshot and writes it through the default logger.
 */
using System;
using Meltavex.Common.Interfaces;
using Meltavex.Common.Configuration;
using Meltavex.Instrumentation;
using Meltavex.Security;

namespace Meltavex.Common.Services
{
    public class CommonProcessStatusMonitor : IntervalBasedMonitor
    {
        public CommonProcessStatusMonitor(ICommonProcessStatusProvider statusProvider)
            : base(false)
        {
            if (statusProvider == null)
            {
                throw new ArgumentNullException("statusProvider", "A valid status provider argument must be specified");
            }

            StatusProvider = statusProvider;

            MyConfiguration.Enabled = true;
            MyConfiguration.Interval = TimeSpan.FromMinutes(5);
        }

        public ICommonProcessStatusProvider StatusProvider { get; set; }

        public override string FriendlyName
        {
            get
            {
                return "Common Process Status Monitor";
            }
        }

        protected override void Process()
        {
            // Attaches the current user token, when one exists, before status is read and logged.
            if (AuthenticationHelper.CurrentUserToken != null)
            {
                AuthenticationHelper.Attach(AuthenticationHelper.CurrentUserToken);
            }
            
            var processStatus = StatusProvider.GetCommonProcessStatus();

            var statistic = new Statistic(processStatus.StatisticName, true);

            statistic.Product = Settings.ProductName;

            string processName = processStatus.ProcessName == null ? "undefined" : processStatus.ProcessName;
            // A default DateTime means no heartbeat was recorded and prints as "undefined";
            // otherwise the sortable "s" format gives yyyy-MM-ddTHH:mm:ss.
            string heartbeat = processStatus.Heartbeat == default(DateTime) ? "undefined" : processStatus.Heartbeat.ToString("s");
            // The property name is keyed by process, e.g. "undefined - Heartbeat" when ProcessName
            // is null.
            statistic.AddProperty(new Statistic.StatisticProperty(string.Format("{0} - Heartbeat", processName), heartbeat));
            
            Logging.Default.Statistic(statistic);
        }
    }
}
