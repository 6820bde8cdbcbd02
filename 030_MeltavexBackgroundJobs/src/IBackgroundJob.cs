/*
 * Job contract: a name and priority for its thread, and Run, which receives the shared quit
 * signal.
 */
using System.Threading;

namespace Meltavex.BackgroundJobs
{
    public interface IBackgroundJob
    {
        ThreadPriority ThreadPriority { get; }
        string FriendlyName { get; }

        void Run(WaitHandle quit);
    }
}
