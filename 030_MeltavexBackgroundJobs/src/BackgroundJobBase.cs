/*
 * Base for a repeating job. Run calls the derived TryAction once per cycle, records timing and
 * success statistics, then waits Interval on the quit handle before the next cycle. The loop ends
 * once the derived class sets TaskComplete or the quit handle is signalled. An exception from
 * TryAction counts as a failed run and does not end the thread. CreateActivity lets TryAction push
 * labelled steps onto a private stack; GetJobActivity reports the top of that stack, and the stack
 * is emptied after every run.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Meltavex.BackgroundJobs
{
    public abstract class BackgroundJobBase : IBackgroundJob2
    {
        public readonly ThreadPriority ThreadPriority;

        public readonly string FriendlyName;

        /// <summary>
        /// Pause between the end of one run and the start of the next; a quit signal cuts the pause
        /// short.
        /// </summary>
        public TimeSpan Interval { get; protected set; } = TimeSpan.FromMinutes(5);

        public long SuccessCount { get; private set; }

        public long RunCount { get; private set; }

        public bool TaskComplete { get; protected set; }

        public DateTime LastRunStartTimeUtc { get; private set; }

        public DateTime LastRunEndTimeUtc { get; private set; }

        public TimeSpan MaxRuntime { get; private set; }

        public TimeSpan TotalRuntime { get; private set; }

        public DateTime LastSuccessfulRunUtc { get; private set; }

        public DateTime LastUnSuccessfulRunUtc { get; private set; }

        /// <summary>
        /// The manager's stop logic reads this to decide whether it may abort this job's thread
        /// after the quit signal failed to stop it in time.
        /// </summary>
        public virtual bool IsAbortable { get; set; } = true;

        private BackgroundJobActivityStack JobActivity { get; } = new BackgroundJobActivityStack();

        protected BackgroundJobBase(string friendlyName, ThreadPriority threadPriority = ThreadPriority.Normal)
        {
            ThreadPriority = threadPriority;
            FriendlyName = friendlyName;
        }

        public TimeSpan GetAverageRuntime()
        {
            if (RunCount == 0)
            {
                return TimeSpan.Zero;
            }

            // Truncates to whole ticks, so 10 s over 3 runs gives 3.333... s.
            return TimeSpan.FromTicks((long) (TotalRuntime.Ticks / (double) RunCount));
        }

        ThreadPriority IBackgroundJob.ThreadPriority => ThreadPriority;

        string IBackgroundJob.FriendlyName => FriendlyName;

        void IBackgroundJob.Run(WaitHandle quit)
        {
            // The loop runs at least once. WaitOne returns true as soon as quit is set, so Stop
            // ends the pause at once, but a run already inside TryAction continues until it
            // returns.
            do
            {
                bool success;

                // The outer activity spans the whole run, so GetJobActivity reports the job as
                // busy even before TryAction opens its own steps.
                using (CreateActivity(FriendlyName + " Job started"))
                {
                    LastRunStartTimeUtc = DateTime.UtcNow;
                    TryingAction = true;
                    try
                    {
                        success = TryAction(quit);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("The task " + FriendlyName + " threw an exception: " + ex);
                        success = false;
                    }

                    LastRunEndTimeUtc = DateTime.UtcNow;
                    TryingAction = false;
                }

                // Drops any activities TryAction pushed without disposing, so GetJobActivity
                // reports Idle between runs.
                JobActivity.Clear();

                var runtime = LastRunEndTimeUtc - LastRunStartTimeUtc;
                if (runtime > MaxRuntime)
                {
                    MaxRuntime = runtime;
                }

                TotalRuntime += runtime;

                RunCount++;
                if (success)
                {
                    LastSuccessfulRunUtc = DateTime.UtcNow;
                    SuccessCount++;
                }
                else
                {
                    LastUnSuccessfulRunUtc = DateTime.UtcNow;
                }
            } while (!TaskComplete && !quit.WaitOne(Interval));

            Trace.WriteLine("The task " + FriendlyName + " has completed.");
        }

        bool IBackgroundJob2.TaskComplete => TaskComplete;

        public int ThreadID { get; set; }

        public bool TryingAction { get; private set; }

        /// <summary>
        /// Overall performance of the job on the range [0,1], NaN if never run.
        /// 0 is never successful, 1 is always successful.
        /// </summary>
        public double SuccessRate
        {
            get
            {
                if (RunCount == 0)
                {
                    return double.NaN;
                }

                if (SuccessCount == 0)
                {
                    return 0;
                }

                return SuccessCount / (double) RunCount;
            }
        }

        public string GetJobActivity()
        {
            if (JobActivity.Count == 0)
            {
                // The idle text shows the last start converted to local time, while an active
                // entry's start is printed as recorded, in UTC.
                return $"Idle : {LastRunStartTimeUtc.ToLocalTime():O}";
            }

            var activity = JobActivity.Peek();

            return $"{activity.Activity} : {activity.StartTime:O}";
        }

        protected IDisposable CreateActivity(string message)
        {
            return new BackgroundJobActivity(JobActivity, message);
        }

        public abstract bool TryAction(WaitHandle quitHandle);
    }
}
