/*
 * Runs a delegate until it returns, sleeping a fixed interval between attempts and collecting each
 * failure into an AggregateException. The void overloads wrap the action in a null-returning
 * function and pass it to the generic method, which holds all the retry logic.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Meltavex.Utilities
{
    /// <summary>
    /// https://stackoverflow.com/questions/156767/possible-to-create-a-transaction-like-block-in-c-sharp-2-0
    /// https://github.com/App-vNext/Polly
    /// https://docs.microsoft.com/en-us/azure/architecture/best-practices/transient-faults
    /// </summary>
    public static class RetryMethod
    {
        public static void Do(
            Action action,
            TimeSpan retryInterval,
            int retryCount = 3)
        {
            Do<object, Exception>(() => { action(); return null; }, retryInterval, retryCount);
        }

        public static void Do<TE>(
            Action action,
            TimeSpan retryInterval,
            int retryCount = 3)
        {
            Do<object, TE>(() => { action(); return null; }, retryInterval, retryCount);
        }

        public static T Do<T, TE>(
            Func<T> action,
            TimeSpan retryInterval,
            int retryCount = 3)
        {
            var exceptions = new List<Exception>();

            for ( int i = 0; i < retryCount; i++ )
            {
                try
                {
                    // Sleeps only before retries, so three attempts at two seconds wait four
                    // seconds at most.
                    if ( i > 0 ) { System.Threading.Thread.Sleep(retryInterval); }
                    return action();
                }
                catch ( Exception ex )
                {
                    // Only the first failure is type-checked: a first exception that is not TE
                    // propagates unwrapped, while later ones of any type are recorded and retried.
                    if ( !exceptions.Any() && !ex.GetType().IsSubclassOf(typeof(TE)) && !(ex is TE) ) { throw; }
                    exceptions.Add(ex);
                    // These process-level errors end retrying at once.
                    if ( ex is OutOfMemoryException ||
                         ex is AccessViolationException ||
                         ex is System.Threading.ThreadAbortException ||
                         ex is StackOverflowException )
                    {
                        throw new AggregateException(exceptions);
                    }
                }
            }

            // With retryCount zero or less the loop never runs and this aggregate is empty.
            throw new AggregateException(exceptions);
        }

    }
}
