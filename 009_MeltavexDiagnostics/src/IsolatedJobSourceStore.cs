/*
 * Holds individual job sources keyed by job name and answers job queries by asking each matching
 * source for its current state.
 */
using Meltavex.Diagnostics.Interfaces;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Meltavex.Diagnostics
{
    internal class IsolatedJobSourceStore : IJobStateStore
    {
        private readonly ConcurrentDictionary<string, IJobStateSource> _jobSources
            = new ConcurrentDictionary<string, IJobStateSource>();

        public void Add(IJobStateSource source)
        {
            // A second source whose name is already present is ignored, and the first one stays.
            _jobSources.TryAdd(source.JobName, source);
        }

        public void Remove(IJobStateSource source)
        {
            // Removes whatever source is stored under that job name, even if it is a different
            // instance from the one passed.
            _jobSources.TryRemove(source.JobName, out source);
        }

        JobState[] IJobStateStore.GetAllJobStates()
        {
            var jobStates = new List<JobState>();

            foreach (var source in _jobSources.Values.ToArray())
            {
                jobStates.Add(source.GetJobState());
            }

            return jobStates.ToArray();
        }

        string[] IJobStateStore.GetJobNames()
        {
            return _jobSources.Keys.ToArray();
        }

        JobState IJobStateStore.GetJobState(string jobName)
        {
            // An unknown name yields null rather than an error.
            if (_jobSources.TryGetValue(jobName, out IJobStateSource source))
            {
                return source.GetJobState();
            }

            return null;
        }

        JobState[] IJobStateStore.GetJobStates(string[] jobNames)
        {
            var jobStates = new List<JobState>();

            // Names in jobNames that no source has are skipped; results follow the dictionary's
            // enumeration order, not the order of jobNames.
            foreach (var source in _jobSources.Values
                .Where(s => jobNames.Contains(s.JobName))
                .ToArray())
            {
                jobStates.Add(source.GetJobState());
            }

            return jobStates.ToArray();
        }
    }
}
