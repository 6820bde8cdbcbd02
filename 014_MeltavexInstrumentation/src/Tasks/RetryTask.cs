/*
 * A named unit of work for TaskManager: it holds a TaskHandler, a retry interval and a
 * notification interval. Run calls the handler once and lets any exception reach the caller, which
 * does the retrying.
 */
using System;

namespace Meltavex.Instrumentation.Tasks
{
    public class RetryTask
    {
        public RetryTask() { }

        public RetryTask(TaskHandler handler, string description, TimeSpan retryInterval)
        {
            TaskMethod = handler;
            _description = description;
            _retryInterval = retryInterval;
            // Here the notification interval follows the retry interval; subclasses that use the
            // parameterless constructor set only RetryInterval and keep the 20-second notification
            // default.
            _notifyInterval = _retryInterval;

            Logging.Default.Verbose(string.Format("Task {0} with retry interval {1} has been created.", description, retryInterval));
        }

        public TimeSpan RetryInterval
        {
            get { return _retryInterval; }
            set { _retryInterval = value; }
        }

        public TimeSpan NotificationInterval
        {
            get { return _notifyInterval; }
            set { _notifyInterval = value; }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        private string _description;
        private TimeSpan _retryInterval = TimeSpan.FromSeconds(20);
        private TimeSpan _notifyInterval = TimeSpan.FromSeconds(20);
        public TaskHandler TaskMethod;

        public void Run()
        {
            if (TaskMethod != null)
            {
                TaskMethod();
            }
            else
            {
                // A missing handler is reported as an exception, which TaskManager treats like any
                // other failure and retries.
                throw new ApplicationException(string.Format("No handler has been assigned to Task {0}.", Description));
            }
        }
    }
}
