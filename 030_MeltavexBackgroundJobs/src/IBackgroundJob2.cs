using System;
using System.Threading;

namespace Meltavex.BackgroundJobs
{
    /// <summary>
    /// Adds scheduling state and run statistics. The manager tracks these jobs by FriendlyName and
    /// may abort them on shutdown when IsAbortable is true.
    /// </summary>
    public interface IBackgroundJob2 : IBackgroundJob
    {
        /// <summary>
        /// Interval used for scheduling
        /// </summary>
        TimeSpan Interval { get; }

        /// <summary>
        /// Total run count
        /// </summary>
        long RunCount { get; }

        /// <summary>
        /// True if task is complete and does not need to be rescheduled as IBackgroundJob objects are generally intended to run in a loop at the scheduled interval.
        /// </summary>
        bool TaskComplete { get; }

        /// <summary>
        /// Time the last run started
        /// </summary>
        DateTime LastRunStartTimeUtc { get; }

        /// <summary>
        /// Time the last run completed
        /// </summary>
        DateTime LastRunEndTimeUtc { get; }

        /// <summary>
        /// Maximum time that the job has taken to run
        /// </summary>
        TimeSpan MaxRuntime { get; }


        /// <summary>
        /// Total time the job has been running
        /// </summary>
        TimeSpan TotalRuntime { get; }

        /// <summary>
        /// UTC Time of the last successful run
        /// </summary>
        DateTime LastSuccessfulRunUtc { get; }

        /// <summary>
        /// UTC Time of the last run that wasn't successful
        /// </summary>
        DateTime LastUnSuccessfulRunUtc { get; }


        /// <summary>
        /// Calculates the Average Runtime
        /// </summary>
        TimeSpan GetAverageRuntime();

        /// <summary>
        /// Set by the manager at Start to the managed id of the job's thread, and used to match
        /// that thread when aborting.
        /// </summary>
        int ThreadID { get; set; }

        /// <summary>
        /// Success rate of [0,1]. 0 = 0% success, 1 = 100% success.
        /// </summary>
        double SuccessRate { get; }

        /// <summary>
        /// True while executing the TryAction function
        /// </summary>
        bool TryingAction { get; }

        /// <summary>
        /// Indicates whether the task can be safely aborted while executing the TryAction method, should the need arise.
        /// </summary>
        bool IsAbortable { get; set; }

        /// <summary>
        /// Returns the current activity description, or an idle description when TryingAction is false.
        /// </summary>
        string GetJobActivity();

        /// <summary>
        /// Action executed by Run() on each scheduled interval
        /// </summary>
        bool TryAction(WaitHandle quitHandle);
    }
}
