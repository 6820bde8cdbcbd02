using System;
using System.Linq;

using static Meltavex.Instrumentation.Logging;
using Meltavex.Diagnostics.Interfaces;

namespace Meltavex.Diagnostics.Service.Support.SelfTests
{
    /// <summary>
    /// Verifies that remoting calls are working as expected
    /// by inspecting their recent success / failure rates.
    /// If no remote calls have been made during the time window
    /// a notification is logged. If remote calls were made but none
    /// succeeded during the time window an excpetion
    /// will be thrown indicating that it is likely that the service
    /// is having problems communicating with its counterparts.
    /// </summary>
    public class RemotingConnectionTest : ISelfTest
    {
        /// <summary>
        /// The window is counted back from the time each test runs.
        /// </summary>
        private TimeSpan timeThreshold = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Check that recent remote calls were successful.
        /// </summary>
        public void RunTest()
        {
            // check for recent outbound successes / failures
            var filter = new OperationFilter
            {
                Category = "Remote Calls (Outbound)"
            };

            // Requires that the current host implements IOperationStateStore. Otherwise the cast
            // throws.
            var remoteCalls = ((IOperationStateStore)DiagnosticsHost.Current).GetOperationDetails(filter);

            var minimumStartTime = DateTime.UtcNow - timeThreshold;

            // If no calls started in the last 30 minutes, the test only notifies and still passes.
            if (!remoteCalls.Where(detail => detail.LastStartUtc >= minimumStartTime).Any())
            {
                // if no detail operations are inside this window, notify that it
                // might be indicative of a problem
                var context = new Context("Time Threshold", timeThreshold.ToString());
                Default.Notify("No remote calls were made in the configured time period", null, context);
                return;
            }


            // if we get here there are at least some remote calls and we can verify if the service
            // is able to communicate with its environment.
            if (remoteCalls.Where(detail => detail.LastSuccessUtc >= minimumStartTime).Any())
                return;

            throw new Exception("Remote calls are failing")
            {
                Data = { ["Time Threshold"] = timeThreshold }
            };
        }
    }
}
