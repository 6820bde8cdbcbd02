using System;
using System.Management;
using System.Threading;

namespace Meltavex.SiteManagement
{
    /// <summary>
    /// Shared state of the Installation Manager's install processing: the result files written
    /// after running an installer, the machine's last boot time (to tell whether a result predates
    /// a reboot) and the event the service sets when it is asked to stop.
    /// </summary>
    public static class InstallationProcessor
    {
        /// <summary>
        /// Written as XML beside an installer ("&lt;installer&gt;.result") once it has run.
        /// </summary>
        public class CommandResult
        {
            public int ReturnCode;
            public DateTime TimeUtc;
        }

        /// <summary>
        /// Set when the service stops, so downloads and installs can quit early.
        /// </summary>
        public static readonly ManualResetEvent QuitEvent = new ManualResetEvent(false);

        private static DateTime? _lastBootTime;

        /// <summary>
        /// The local time the machine last started (WMI Win32_OperatingSystem.LastBootUpTime), read
        /// once per process.
        /// </summary>
        public static DateTime LastBootTime
        {
            get
            {
                if (_lastBootTime == null)
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem"))
                    using (var results = searcher.Get())
                    {
                        foreach (ManagementBaseObject os in results)
                        {
                            _lastBootTime = ManagementDateTimeConverter.ToDateTime(os["LastBootUpTime"].ToString());
                        }
                    }
                }

                return _lastBootTime.Value;
            }
        }
    }
}
