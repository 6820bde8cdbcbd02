/*
 * Holds an activity's description and the UTC time the entry was created, which serves as its
 * start time.
 */
using System;

namespace Meltavex.BackgroundJobs
{
    internal class BackgroundJobActivityItem
    {
        public string Activity { get; }
        public DateTime StartTime { get; }

        public BackgroundJobActivityItem(string activity)
        {
            Activity = activity;
            StartTime = DateTime.UtcNow;
        }
    }
}
