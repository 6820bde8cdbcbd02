/*
 * Reports the current state of one job, identified by its name.
 */
using Meltavex.Diagnostics.Interfaces;

namespace Meltavex.Diagnostics
{
    public interface IJobStateSource
    {
        JobState GetJobState();

        string JobName { get; }
    }
}
