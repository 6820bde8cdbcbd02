/*
 * Contract for a job that runs on its own thread until the given handle is signalled.
 */
using System.Threading;

namespace Meltavex.Utilities.BackgroundJobs
{
    public interface IBackgroundJob
    {
        ThreadPriority ThreadPriority { get; }
        string FriendlyName { get; }
        void Run(WaitHandle quit);
    }
}
