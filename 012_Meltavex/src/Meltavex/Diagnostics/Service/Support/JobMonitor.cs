/*
 * Adapts a BackgroundJobManager to IJobStateStore. Every query reads the manager's current job
 * list again and maps each job to a fresh JobState snapshot, so no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Meltavex.BackgroundJobs;
using Meltavex.Diagnostics.Interfaces;

namespace Meltavex.Diagnostics.Service.Support
{
    internal class JobMonitor : IJobStateStore
    {
        private readonly BackgroundJobManager _jobManager;

        public JobMonitor(BackgroundJobManager jobManager)
        {
            _jobManager = jobManager;
        }

        JobState[] IJobStateStore.GetAllJobStates()
        {
            var jobs = _jobManager.GetManagedBackgroundJobs();
            return ToJobState(jobs);
        }

        string[] IJobStateStore.GetJobNames()
        {
            return _jobManager.GetJobNames(false);
        }

        JobState IJobStateStore.GetJobState(string jobName)
        {
            // SingleOrDefault gives null when no job has that name, and ToJobState passes that
            // null on. It throws InvalidOperationException if two jobs share the name.
            var job = _jobManager.GetManagedBackgroundJobs().SingleOrDefault(j => j.FriendlyName == jobName);
            return ToJobState(job);
        }

        JobState[] IJobStateStore.GetJobStates(string[] jobNames)
        {
            // Names that match no job are dropped, so the result can be shorter than jobNames.
            var jobs = _jobManager.GetManagedBackgroundJobs().Where(j => jobNames.Contains(j.FriendlyName));
            return ToJobState(jobs);
        }

        private static JobState ToJobState(IBackgroundJob2 job)
        {
            if (job == null)
                return null;

            var start = job.LastRunStartTimeUtc;
            var lastRun = job.LastRunEndTimeUtc;

            // If the last run ended after it started, the job is idle. For example, an end at
            // 10:05 with a 15 min Interval gives 10:20. Otherwise the run is treated as lasting
            // the full MaxRuntime: a start at 10:00 with a MaxRuntime of 5 min and a 15 min
            // Interval also gives 10:20.
            var nextRunTime = lastRun > start
                ? lastRun + job.Interval
                : start + job.MaxRuntime + job.Interval;

            return new JobState
            {
                Name = job.FriendlyName,
                ThreadID = job.ThreadID,
                SuccessRate = job.SuccessRate,
                LastErrorUtc = job.LastUnSuccessfulRunUtc,
                LastSuccessUtc = job.LastSuccessfulRunUtc,
                Category = "Background Jobs",
                OperationsInProcess = job.TryingAction == true ? 1 : 0,
                OperationsPerSecond = job.TryingAction == true ? 1 : 0,
                TotalCalls = job.RunCount,
                AverageDuration = job.GetAverageRuntime(),
                LastStartUtc = start,
                MaxDuration = job.MaxRuntime,
                NextActionUtc = nextRunTime
            };
        }

        private static JobState[] ToJobState(IEnumerable<IBackgroundJob2> jobs)
        {
            return jobs.Select(ToJobState).ToArray();
        }
    }
}
