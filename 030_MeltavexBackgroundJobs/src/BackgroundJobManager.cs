/*
 * Owns one thread per job name and a single quit event that every job's Run receives. Jobs are
 * registered before Start. Start launches each unstarted thread, builds a fresh thread for any
 * that has ended, and records managed jobs' thread ids. Stop sets the quit event and polls until
 * the threads end, then aborts the threads still running whose managed job allows it. Both phases
 * share one time budget, and jobs that cannot be stopped are logged and left running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Serilog;

namespace Meltavex.BackgroundJobs
{
    public class BackgroundJobManager
    {
        public delegate bool JobAction(WaitHandle quitHandle);

        /// <summary>
        /// Created on first access to Default through the parameterless constructor; Lazy's default
        /// mode builds it only once, even across threads.
        /// </summary>
        static readonly Lazy<BackgroundJobManager> _DefaultJobManager = new Lazy<BackgroundJobManager>();
        /// <summary>
        /// Total budget for both stop phases together, because they share one stopwatch.
        /// </summary>
        static readonly TimeSpan _DefaultStopWaitTime = TimeSpan.FromSeconds(115);
        /// <summary>
        /// Thread per job name; Start replaces an entry with a new thread when the old one has
        /// ended.
        /// </summary>
        readonly Dictionary<string, Thread> _jobs = new Dictionary<string, Thread>();
        /// <summary>
        /// Only jobs implementing IBackgroundJob2; their ThreadID links a thread back to its job
        /// when aborting.
        /// </summary>
        readonly Dictionary<string, IBackgroundJob2> _managedJobs = new Dictionary<string, IBackgroundJob2>();
        /// <summary>
        /// Kept so that Start can rebuild a finished thread from its job.
        /// </summary>
        readonly Dictionary<string, IBackgroundJob> _jobDefinitions = new Dictionary<string, IBackgroundJob>();
        /// <summary>
        /// Manual reset, so once set, every job's WaitOne sees the signal until Start resets it.
        /// </summary>
        readonly ManualResetEvent _quitEvent = new ManualResetEvent(false);

        bool _started;

        public static BackgroundJobManager Default => _DefaultJobManager.Value;

        /// <summary>
        /// Gets a list of names of all jobs whose threads are (and have been) running.
        /// </summary>
        /// <param name="includeCompleted">Include jobs whose threads have already completed.</param>
        /// <returns></returns>
        public string[] GetJobNames(bool includeCompleted = false)
        {
            List<string> result = new List<string>();

            foreach (var pair in _jobs)
            {
                if (includeCompleted || pair.Value.IsAlive)
                {
                    result.Add(pair.Key);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Gets a list of names of IBackgroundJob2 jobs that are (and have been) running.
        /// </summary>
        /// <param name="includeCompleted">Include jobs whose task is complete.</param>
        /// <returns></returns>
        public string[] GetManagedJobNames(bool includeCompleted = false)
        {
            return _managedJobs.Values.Where(j => includeCompleted || !j.TaskComplete).Select(j => j.FriendlyName).ToArray();
        }

        /// <summary>
        /// Get list of current managed jobs.
        /// </summary>
        /// <returns>jobs</returns>
        public IBackgroundJob2[] GetManagedBackgroundJobs()
        {
            return _managedJobs.Values.ToArray();
        }

        /// <summary>
        /// Add a managed job to run in synchronization with all jobs.
        /// </summary>
        /// <param name="job">Background job to run until shutdown.</param>
        public virtual void AddJob(IBackgroundJob2 job)
        {
            _AddJob(job);
            // Add throws ArgumentException if a managed job with this name is already registered.
            _managedJobs.Add(job.FriendlyName, job);
        }

        /// <summary>
        /// Add a non-managed job to run in synchronization with all jobs.
        /// </summary>
        /// <param name="job">Background job to run until shutdown.</param>
        public virtual void AddJob(IBackgroundJob job)
        {
            _AddJob(job);
            // Catches IBackgroundJob2 instances passed through the base type, so they are tracked
            // whichever overload the caller's static type selects.
            if (job is IBackgroundJob2 backgroundJob2)
            {
                _managedJobs.Add(backgroundJob2.FriendlyName, backgroundJob2);
            }
        }

        private void _AddJob(IBackgroundJob job)
        {
            if (_started)
            {
                throw new NotSupportedException("Background jobs cannot be added while jobs are running.");
            }

            _jobDefinitions[job.FriendlyName] = job;
            // Background threads do not keep the process alive. A thread can be started only once,
            // so Start calls this again to build a replacement that captures the same job and quit
            // event.
            _jobs[job.FriendlyName] = new Thread(() => job.Run(_quitEvent))
            {
                IsBackground = true,
                Name = job.FriendlyName,
                Priority = job.ThreadPriority,
            };
        }

        /// <summary>
        /// Starts all jobs.
        /// </summary>
        public void Start()
        {
            if (_started)
            {
                return;
            }

            // Clears a quit signal left set by an earlier Stop; otherwise restarted jobs would see
            // it and exit after one run.
            _quitEvent.Reset();

            // ToList snapshots the keys because _AddJob assigns into _jobs during the loop.
            foreach (var name in _jobs.Keys.ToList())
            {
                // True for a thread that was started before, whether it is still running or has
                // ended.
                if ((_jobs[name].ThreadState & System.Threading.ThreadState.Unstarted) == 0)
                {
                    if (_jobs[name].IsAlive)
                    {
                        // Stop could not end this run; with the quit signal cleared it carries on.
                        continue;
                    }
                    // Runs while _started is still false, so the guard in _AddJob does not throw.
                    _AddJob(_jobDefinitions[name]);
                }
                _jobs[name].Start();
                if (_managedJobs.ContainsKey(name))
                {
                    // AbortAndWait finds a thread's job by comparing this id with the thread's
                    // ManagedThreadId.
                    _managedJobs[name].ThreadID = _jobs[name].ManagedThreadId;
                }
            }

            _started = true;
        }

        /// <summary>
        /// Stops all jobs.
        /// </summary>
        public void Stop(TimeSpan? waitTime = null)
        {
            // Snapshot of every thread, including ended ones; IsRunning filters them later.
            var threads = new Thread[_jobs.Values.Count];
            _jobs.Values.CopyTo(threads, 0);
            StopThreads(threads, waitTime ?? _DefaultStopWaitTime);

            _started = false;
            // Flushes and closes the static Serilog logger, so this comes after all stop logging.
            Log.CloseAndFlush();
        }

        private long StopThreads(Thread[] threads, TimeSpan waitTimeSpan)
        {
            Log.Information($"Stopping {threads.Length} threads/jobs.");

            var stopwatch = Stopwatch.StartNew();
            // Both phases share this stopwatch. With the 115 s default, if the signal phase takes
            // 100 s, the abort phase has about 15 s left.
            SignalAndWait(threads, stopwatch, waitTimeSpan);
            if (AllThreadsStopped(threads))
            {
                return stopwatch.ElapsedMilliseconds;
            }

            AbortAndWait(threads, stopwatch, waitTimeSpan);
            if (AllThreadsStopped(threads))
            {
                return stopwatch.ElapsedMilliseconds;
            }

            Log.Error("Failed to stop all threads, remaining jobs will run to completion.");
            return stopwatch.ElapsedMilliseconds;
        }

        private void SignalAndWait(Thread[] threads, Stopwatch stopwatch, TimeSpan waitTimeSpan)
        {
            _quitEvent.Set();
            WaitForThreadsToStop(threads, stopwatch, waitTimeSpan);
        }

        private void AbortAndWait(Thread[] threads, Stopwatch stopwatch, TimeSpan waitTimeSpan)
        {
            // Only threads matched to a managed job can be aborted; threads of other jobs are left
            // to stop on their own.
            ProcessAction(threads, thread =>
            {
                if (!IsRunning(thread))
                {
                    return;
                }

                var idJobPair = _managedJobs.FirstOrDefault(j => j.Value.ThreadID == thread.ManagedThreadId);

                // FirstOrDefault yields the default pair, with a null key and value, when no
                // managed job has this thread's id.
                if (!idJobPair.Equals(default(KeyValuePair<string, IBackgroundJob2>)))
                {
                    if (idJobPair.Value.IsAbortable)
                    {
                        try
                        {
                            Log.Information($"Job {idJobPair.Value.FriendlyName} is being aborted because it did not stop in a timely manner. Elapsed time {stopwatch?.Elapsed}");
                            thread.Abort();
                        }
                        catch
                        {
                            // Swallow intentionally...here is the reason from Microsoft:
                            // Note that ThreadAbortException is a special exception that can be caught, 
                            // but it will automatically be raised again at the end of the catch block. 
                        }
                    }
                    else
                    {
                        Log.Error($"Job {idJobPair.Value.FriendlyName} can not be aborted at this time. Service shutdown must wait for completion.");
                    }
                }
            });
            WaitForThreadsToStop(threads, stopwatch, waitTimeSpan);
        }

        private void WaitForThreadsToStop(Thread[] threads, Stopwatch stopwatch, TimeSpan waitTimeSpan)
        {
            // Seconds on the shared stopwatch at which the next progress log is written; each log
            // advances it by 30.
            var nextSignalTime = 30;

            // Polls every 500 ms until no thread counts as running or the budget is exceeded.
            while (threads.Any(IsRunning))
            {
                if (stopwatch.Elapsed > waitTimeSpan)
                {
                    LogRunningThreads(threads, stopwatch);

                    var waitTimeSpanActual = TimeSpan.FromMilliseconds(stopwatch.ElapsedMilliseconds);
                    // For example, 75,300 ms elapsed is printed as 00h:01m:15s:300ms.
                    Log.Information($"After {waitTimeSpanActual.Hours:D2}h:{waitTimeSpanActual.Minutes:D2}m:{waitTimeSpanActual.Seconds:D2}s:{waitTimeSpanActual.Milliseconds:D3}ms, some jobs have not yet stopped.  The shutdown will continue.");
                    return;
                }

                if (stopwatch.Elapsed > TimeSpan.FromSeconds(nextSignalTime))
                {
                    nextSignalTime += 30;
                    LogRunningThreads(threads, stopwatch);
                }

                Thread.Sleep(TimeSpan.FromMilliseconds(500));
            }
        }

        private static int CountRunningThreads(Thread[] threads)
        {
            var threadCount = 0;
            // ProcessAction calls the action only for running threads, so this counts the running
            // threads.
            ProcessAction(threads, _ => { threadCount++; });
            return threadCount;
        }

        private void LogRunningThreads(Thread[] threads, Stopwatch stopwatch)
        {
            ProcessAction(threads, thread =>
            {
                Log.Information($"The state of ThreadID {thread.ManagedThreadId} (Name = '{thread.Name}') is '{thread.ThreadState}' after {stopwatch.Elapsed.TotalSeconds:N2} seconds.");
            });
        }

        private static void ProcessAction(Thread[] threads, Action<Thread> action)
        {
            foreach (var thread in threads)
            {
                if (IsRunning(thread))
                {
                    action(thread);
                }
            }
        }

        private static bool IsRunning(Thread thread)
        {
            // A thread counts as running unless it is stopped, unstarted or aborted; states such
            // as WaitSleepJoin or AbortRequested still count as running.
            return (thread.ThreadState & (System.Threading.ThreadState.Stopped | System.Threading.ThreadState.Unstarted | System.Threading.ThreadState.Aborted)) == 0;
        }


        private static bool AllThreadsStopped(Thread[] threads)
        {
            return CountRunningThreads(threads) == 0;
        }
    }
}
