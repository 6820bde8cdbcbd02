/*
 * Runs an ordered array of RetryTasks one at a time, either on the caller's thread or on one
 * background thread. Each task is re-run after its RetryInterval until it completes without
 * throwing, and only then does the next task start. A shared ManualResetEvent is the stop signal:
 * Stop sets it, which ends the current retry wait and skips the remaining tasks, and each run
 * resets it when it begins. CurrentTaskName, LastTaskCompleted, LastTaskCompletionTime and the
 * TaskCompleted event report progress from the running thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace Meltavex.Instrumentation.Tasks
{
    public class TaskManager
    {
        RetryTask[] _tasks;

        private Thread _taskThread;
        private readonly ManualResetEvent _quitEvent = new ManualResetEvent(false);
        private readonly bool _isAsynchronous;

        /// <summary> Raised after each task succeeds. </summary>
        public event EventHandler TaskCompleted;

        /// <summary> Description of the task being tried, or null before the first one starts. </summary>
        public string CurrentTaskName { get; private set; }

        /// <summary> Description of the last task that succeeded. </summary>
        public string LastTaskCompleted { get; private set; }

        /// <summary> Local time the last task succeeded; MinValue until one has. </summary>
        public DateTime LastTaskCompletionTime { get; private set; }

        /// <summary> Descriptions of all tasks, in the order they run. </summary>
        public IEnumerable<string> GetTaskList()
        {
            // Copies the descriptions into a new list, so the result does not change if a
            // description is set later.
            return _tasks.Select(t => t.Description).ToList();
        }

        public TaskManager(RetryTask[] tasks, bool isAsynchronous)
        {
            _tasks = tasks;
            _isAsynchronous = isAsynchronous;
        }

        public void Run()
        {
            // In synchronous mode the caller blocks until every task succeeds or another thread
            // calls Stop; no thread is stored, so Stop only sets the signal.
            if (!_isAsynchronous)
            {
                ThreadRun();
                return;
            }

            // Only one background run at a time; the thread reference is cleared again only by a
            // Stop that finishes.
            if (_taskThread != null)
            {
                Logging.Default.Warning(
                    "The Task Manager is already running and cannot run again without being stopped.");
                return;
            }

            _taskThread = new Thread(ThreadRun);
            _taskThread.Name = "Task Manager";
            // A background thread does not keep the process alive if the application exits in the
            // middle of a retry.
            _taskThread.IsBackground = true;
            _taskThread.Start();
        }

        private void ThreadRun()
        {
            // Clears a signal left by an earlier Stop so that a new run is not ended at once.
            _quitEvent.Reset();
            foreach (RetryTask task in _tasks)
            {
                // A zero timeout polls the signal without blocking, so a Stop between tasks
                // prevents the next one from starting.
                if (_quitEvent.WaitOne(0, false))
                {
                    break;
                }
                CurrentTaskName = task.Description;
                // MinValue makes the first failure of each task always log as a warning.
                var lastNotification = DateTime.MinValue;
                do
                {
                    try
                    {
                        Logging.Default.Verbose(string.Format("Trying Task: {0}", task.Description));
                        task.Run();
                        Logging.Default.Verbose(string.Format("Task completed successfully: {0}", task.Description));
                        LastTaskCompleted = task.Description;
                        LastTaskCompletionTime = DateTime.Now;
                        // Raised on the task thread, before the next task begins.
                        TaskCompleted?.Invoke(this, EventArgs.Empty);
                        break;
                    }
                    catch (Exception ex)
                    {
                        var msg = string.Format("Task '{0}' failed. Will retry.", task.Description);
                        ex.Data["Retry interval"] = task.RetryInterval.ToString();
                        ex.Data["Log interval"] = task.NotificationInterval.ToString();
                        // Failures are logged as warnings at most once per NotificationInterval
                        // and as verbose messages otherwise: with a 2-second retry and a 20-second
                        // notification interval, roughly one failure in ten is a warning.
                        if (lastNotification < DateTime.Now - task.NotificationInterval)
                        {
                            Logging.Default.Warning(msg, ex);
                            lastNotification = DateTime.Now;
                        }
                        else
                        {
                            Logging.Default.Verbose(msg, ex);
                        }
                    }
                } while (!_quitEvent.WaitOne(task.RetryInterval, false));
            }
        }

        public void Stop(bool abortIfNeeded, TimeSpan timeout)
        {
            Logging.Default.Verbose(string.Format("Stopping TaskManager. AbortIfNeeded = {0}, Timeout = {1}", abortIfNeeded, timeout));
            _quitEvent.Set();
            if (_taskThread == null)
            {
                Logging.Default.Verbose("Task execution thread is null, no need to Stop.");
                return;
            }
            Logging.Default.Verbose(string.Format("Calling Join on the task execution thread with a timeout of {0} seconds.", timeout.TotalSeconds));
            // If the thread does not finish in time, it is aborted when allowed; otherwise the
            // exception leaves _taskThread set, so Run still refuses to start and Stop can be
            // called again.
            if (!_taskThread.Join(timeout))
            {
                if (abortIfNeeded)
                {
                    Logging.Default.Verbose(string.Format("Task execution thread did not respond to join within {0} seconds. Aborting task execution thread...",
                                             timeout.TotalSeconds));
                    _taskThread.Abort();
                }
                else
                {
                    Logging.Default.Verbose(string.Format("Task execution thread did not respond to join after {0} seconds. The abortIfNeeded flag is false, so an exception is being thrown.",
                                              timeout.TotalSeconds));
                    throw new ApplicationException(
                        string.Format(
                            "The current task is not responding to an abort after {0} seconds. If you would like to forcefully abort the task, call the Stop method with the abortIfNeeded flag set to True.",
                            timeout.TotalSeconds));
                }

            }
            // Clearing the reference lets a later Run start a new thread.
            _taskThread = null;
            Logging.Default.Verbose("TaskManager has stopped.");
        }
    }
}
