/*
 * Combines several job stores into one by querying each registered store in turn and then
 * concatenating or picking their answers. The store list is copied under a lock before each query,
 * so stores are called outside the lock and may be added or removed meanwhile.
 */
using Meltavex.Diagnostics.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace Meltavex.Diagnostics
{
    internal class JobStoreCollection : IJobStateStore
    {
        private readonly List<IJobStateStore> _stores = new List<IJobStateStore>();
        private readonly object _storeLocker = new object();

        public void Add(IJobStateStore store)
        {
            lock (_storeLocker)
            {
                _stores.Add(store);
            }
        }

        public void Remove(IJobStateStore store)
        {
            lock (_storeLocker)
            {
                // Only the first matching entry is removed, so a store added twice stays
                // registered once.
                _stores.Remove(store);
            }
        }

        private IJobStateStore[] GetStores()
        {
            IJobStateStore[] stores;

            lock (_storeLocker)
            {
                stores = _stores.ToArray();
            }

            return stores;
        }

        JobState[] IJobStateStore.GetAllJobStates()
        {
            var jobStates = new List<JobState>();

            foreach (var store in GetStores())
            {
                jobStates.AddRange(store.GetAllJobStates());
            }

            return jobStates.ToArray();
        }

        string[] IJobStateStore.GetJobNames()
        {
            var jobNames = new List<string>();

            foreach (var store in GetStores())
            {
                // Names are concatenated without removing duplicates, so a job known to two stores
                // appears twice.
                jobNames.AddRange(store.GetJobNames());
            }

            return jobNames.ToArray();
        }

        JobState IJobStateStore.GetJobState(string jobName)
        {
            // The first store that lists the name answers; later stores with the same name are not
            // asked.
            foreach (var store in GetStores())
            {
                if (store.GetJobNames().Contains(jobName))
                {
                    return store.GetJobState(jobName);
                }
            }

            return null;
        }

        JobState[] IJobStateStore.GetJobStates(string[] jobNames)
        {
            var jobStates = new List<JobState>();

            foreach (var store in GetStores())
            {
                jobStates.AddRange(store.GetJobStates(jobNames));
            }

            return jobStates.ToArray();
        }
    }
}
