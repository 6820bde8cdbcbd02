/*
 * Runs named jobs, each on its own background thread, and stops them together through one shared
 * ManualResetEvent. AddJob builds a thread per job. Start resets the event and starts every
 * thread. Stop sets the event, then waits up to 30 seconds for each thread before aborting it.
 * Jobs can be added only while stopped, and each Run must return once the handle it receives is
 * set.
 */
using System.Collections.Generic;
using System.Threading;
using System;
using System.Diagnostics;

namespace Meltavex.Utilities.BackgroundJobs
{
    public class BackgroundJobManager
    {
        Dictionary<string, Thread> _threads = new Dictionary<string, Thread>();
        Dictionary<string, IBackgroundJob> _jobs = new Dictionary<string, IBackgroundJob>();
        ManualResetEvent _quit = new ManualResetEvent(false);
        bool _isRunning;

        public virtual void AddJob(IBackgroundJob job)
        {
            if (_isRunning) { throw new NotSupportedException("Background jobs cannot be added while jobs are running.");}
            // A second job with the same FriendlyName replaces the first one and its thread.
            _jobs[job.FriendlyName] = job;
            _threads[job.FriendlyName] = new Thread(() => job.Run(_quit));
            _threads[job.FriendlyName].IsBackground = true;
            _threads[job.FriendlyName].Name = job.FriendlyName;
            _threads[job.FriendlyName].Priority = job.ThreadPriority;
        }

        public void Start()
        {
            _quit.Reset();
            // The keys are copied because the loop writes new threads into the dictionary. A
            // thread that has already run cannot be started again, so on a restart each one is
            // rebuilt from its job.
            foreach (var k in new List<string>(_threads.Keys))
            {
                if ((_threads[k].ThreadState & System.Threading.ThreadState.Unstarted) == 0)
                {
                    var job = _jobs[k];
                    _threads[k] = new Thread(() => job.Run(_quit));
                    _threads[k].IsBackground = true;
                    _threads[k].Name = job.FriendlyName;
                    _threads[k].Priority = job.ThreadPriority;
                }
                _threads[k].Start();
            }
            _isRunning = true;
        }

        public void Stop()
        {
            _quit.Set();
            var t = new Thread[_threads.Values.Count];
            _threads.Values.CopyTo(t,0);
            Array.ForEach(t, (thread) =>
            {
                if (thread != null)
                {
                    if (!thread.Join(TimeSpan.FromSeconds(30)))
                    {
                        Trace.WriteLine("A background job is aborting because it did not stop in a timely manner. Job=" + thread.Name);
                        thread.Abort();
                    }
                }
            });
            _isRunning = false;
        }
    }
}
