/*
 * Static relay that lets locking code report lock timeouts and lock exceptions to whoever
 * subscribes. Callers invoke a Send method, which raises the matching process-wide event. With no
 * subscriber, the null-conditional invoke makes each send do nothing.
 */
using System;

namespace Meltavex.Threading
{
    /// <summary>
    /// Tools to monitor the TimedLocks and exceptions related to the lock.
    /// </summary>
    public static class TimedLockMessages
    {
        public delegate void LockTimedOutHandler(string timedOutMessage);
        public static event LockTimedOutHandler LockTimedOutEvent;

        public delegate void LockExceptionHandler(Exception exception);
        public static event LockExceptionHandler LockExceptionEvent;

        public static void SendTimedOutMessage(string timedLockTimeOutMessage)
        {
            LockTimedOutEvent?.Invoke(timedLockTimeOutMessage);
        }

        public static void SendLockExceptionMessage(Exception ex)
        {
            LockExceptionEvent?.Invoke(ex);
        }
    }
}
