/*
 * Pushes a timestamped activity entry onto a job's activity stack when constructed and pops it on
 * Dispose, so a using block brackets one named activity.
 */
using System;

namespace Meltavex.BackgroundJobs
{
    internal class BackgroundJobActivity : IDisposable
    {
        private readonly BackgroundJobActivityStack _stack;

        public BackgroundJobActivity(BackgroundJobActivityStack activityStack, string activity)
        {
            _stack = activityStack;
            _stack.Push(new BackgroundJobActivityItem(activity));
        }

        public void Dispose()
        {
            _stack.Pop();
        }
    }
}
