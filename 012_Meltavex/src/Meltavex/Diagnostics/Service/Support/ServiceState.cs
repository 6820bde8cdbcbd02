using System.Linq;

using Meltavex.Diagnostics.Interfaces;

namespace Meltavex.Diagnostics.Service.Support
{
    /// <summary>
    /// Possible states for the service.
    /// </summary>
    public enum ServiceState
    {
        /// <summary>
        /// This status corresponds to the time after the main() call
        /// has been entered by the service process but before the
        /// hosting process has been called back with its startup
        /// method.
        /// </summary>
        Starting = 0,

        /// <summary>
        /// This status corresponds to the time following the service's start up
        /// before it enters its main loop for servicing incoming work.
        /// </summary>
        Running = 1,

        /// <summary>
        /// This status corresponds to having received the signal
        /// that the service is to being shutting down and has started
        /// the tear down process. No new processing will be started
        /// from this point.
        /// </summary>
        Stopping = 2
    }
}
