using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace Meltavex.Threading
{
    #region TimedLock

    /// <summary>
    /// A lock which times the threads which are waiting for the other thread to release
    /// the lock.<br />
    /// It sends a timeout message if the waiting thread has been waiting for too long.
    /// </summary>
    public struct TimedLock : IDisposable
    {
        public const string StackTraceNotCollected = "(StackTrace not collected)";

        /// <summary>
        /// Struct copies are stored in _LockedThreads, and Dispose removes them with Remove(this).
        /// That relies on default value equality over these three fields, so identical nested
        /// entries are interchangeable.
        /// </summary>
        private object _target;
        private string _stackStr;
        private string _threadIdentifier;

        /// <summary>
        /// An action that will be called when there is a thread lock timeout.
        /// </summary>
        private static Action _OnThreadLockTimeout = () => { };

        /// <summary>
        /// A function that will be called when a thread lock timeout occurs.<br />
        /// If this function returns true, it means the thread in which the timeout occurs has a
        /// message loop.
        /// </summary>
        private static Func<bool> _OnThreadWithMessageLoop = () => false;

        /// <summary>
        /// Guards the List values. The dictionary is concurrent, but the lists inside it are not.
        /// </summary>
        private static readonly object _ListLock = new object();
        /// <summary>
        /// Keyed by lock target. Only one thread holds a monitor at a time, so a list holds that
        /// holder's entries, outermost acquisition first.
        /// </summary>
        private static ConcurrentDictionary<object, List<TimedLock>> _LockedThreads = new ConcurrentDictionary<object, List<TimedLock>>();

        // The flag determining if we should automatically collect entry stack traces.
        private static bool _CollectEntryStackTraces = false;

        // The time out we are waiting for before sending a time out message.
        private static readonly TimeSpan _DefaultTimeOut = TimeSpan.FromSeconds(30);

        #region Locking and Creation

        /// <summary>
        /// Acquires a lock on the provided object. The thread will wait as long as is required
        /// in order to acquire the lock.
        /// </summary>
        public static TimedLock Lock(object o)
        {
            return Lock(o, null, _DefaultTimeOut);
        }

        /// <summary>
        /// Acquires a lock on the provided object. The thread will wait as long as is required
        /// in order to acquire the lock. Stores the provided stack trace object <paramref name="stack"/>.
        /// </summary>
        public static TimedLock Lock(object o, StackTrace stack)
        {
            return Lock(o, stack, _DefaultTimeOut);
        }

        /// <summary>
        /// Acquires a lock on the provided object. The thread will wait as long as is required
        /// in order to acquire the lock. Stores the provided stack trace object <paramref name="stack"/>.
        /// </summary>
        public static TimedLock Lock(object o, StackTrace stack, int timeOutInMilliseconds)
        {
            return Lock(o, stack, TimeSpan.FromMilliseconds(timeOutInMilliseconds));
        }

        /// <summary>
        /// Acquires a lock on the provided object. The thread will wait as long as is required
        /// in order to acquire the lock. Stores the provided stack trace object <paramref name="stack"/>.
        /// </summary>
        public static TimedLock Lock(object o, StackTrace stack, TimeSpan timeOut)
        {
            if (_CollectEntryStackTraces && stack == null)
            {
                stack = new StackTrace();
            }

            TimedLock result = new TimedLock(o, stack, Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.Name);

            try
            {
                // Uncontended fast path: no timing, callbacks or messages.
                if (!Monitor.TryEnter(result._target))
                {
                    TimeSpan waitingInterval = timeOut;
                    // Starting at the default makes the first failed wait report at once. With
                    // timeOut 5s, the first message comes at 5s, then every 30s (6 waits).
                    TimeSpan sinceLastMessageLoggedInterval = _DefaultTimeOut;

                    if (_OnThreadWithMessageLoop?.Invoke() ?? false)
                    {
                        // If we are waiting on the UI thread, make sure to
                        // raise the UI thread lock timeout event
                        _OnThreadLockTimeout?.Invoke();

                        // Also we will change the interval to smaller, so
                        // we could react more quickly.
                        waitingInterval = TimeSpan.FromMilliseconds(100);
                        // On a message-loop thread, timeOut is ignored. The counter starts at
                        // zero, so 300 waits of 100ms pass before the first message.
                        sinceLastMessageLoggedInterval = TimeSpan.Zero;
                    }

                    // This loop has no exit except acquiring the lock. timeOut only sets how often
                    // the waiting is re-checked and reported.
                    while (!Monitor.TryEnter(result._target, waitingInterval))
                    {
                        sinceLastMessageLoggedInterval += waitingInterval;

                        if (_OnThreadWithMessageLoop?.Invoke() ?? false)
                        {
                            _OnThreadLockTimeout?.Invoke();

                            // After the timeout event runs, an immediate retry may find the lock
                            // released.
                            if (Monitor.TryEnter(result._target))
                            {
                                // If we are here, the UI thread has released the
                                // lock. We should work the same way on the background
                                // thread to prevent they work differently.
                                break;
                            }
                        }

                        if (sinceLastMessageLoggedInterval >= _DefaultTimeOut)
                        {
                            // If this object was locked by the same thread,
                            // it must because an exception has happened, we 
                            // will just wait for the other thread
                            _LockedThreads.TryGetValue(result._target, out var threadWithLockTimedLocks);

                            // With no holder recorded, one more immediate attempt is made. If it
                            // fails, the message is sent without a holder section.
                            if (threadWithLockTimedLocks is null && Monitor.TryEnter(result._target))
                            {
                                break;
                            }

                            SendTimedLockMessage(result, waitingInterval, threadWithLockTimedLocks);
                            sinceLastMessageLoggedInterval = TimeSpan.Zero;
                        }
                    }
                }

                // Add the reference anyway, because when exception thrown, 
                // we will still need to remove the reference by disposing
                lock (_ListLock)
                {
                    // The first holder creates the list. Reentrant acquisitions by the same thread
                    // append to it.
                    if (!_LockedThreads.TryAdd(result._target, new List<TimedLock>() { result }))
                    {
                        _LockedThreads[result._target].Add(result);
                    }
                }
            }
            catch (Exception e)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }

                // The exception is reported, then rethrown to the caller.
                TimedLockMessages.SendLockExceptionMessage(e);

                // we will need to bubble up the issue.
                throw;
            }

            return result;
        }

        private static void SendTimedLockMessage(TimedLock timedLock, TimeSpan timeOutTimeSpan, List<TimedLock> threadWithLockTimedLocks)
        {
            // The trace is taken lazily on the waiting thread. timedLock is a copy, so the
            // captured string is not kept and each message collects it again.
            if (timedLock._stackStr == StackTraceNotCollected)
            {
                timedLock._stackStr = new StackTrace().ToString();
            }

            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine($"The current thread, {timedLock._threadIdentifier}, cannot acquire the lock. Timeout is {timeOutTimeSpan.TotalMilliseconds} milliseconds.");
            stringBuilder.AppendLine($"Here is the call stack for {timedLock._threadIdentifier}:");
            stringBuilder.AppendLine(timedLock._stackStr);
            stringBuilder.AppendLine();

            // The holder may add or remove entries concurrently while this reads them.
            lock (_ListLock)
            {
                if (threadWithLockTimedLocks != null && threadWithLockTimedLocks.Any())
                {
                    stringBuilder.AppendLine($"{threadWithLockTimedLocks[0]._threadIdentifier} has the lock.");
                    stringBuilder.AppendLine($"Here is the callstack(when the lock was first acquired) for {threadWithLockTimedLocks[0]._threadIdentifier}:");
                    stringBuilder.AppendLine(threadWithLockTimedLocks[0]._stackStr);
                }

                foreach (TimedLock otherTimedLock in threadWithLockTimedLocks?.Skip(1) ?? Enumerable.Empty<TimedLock>())
                {
                    stringBuilder.AppendLine($"Here is the nested callstack(when the lock was acquired again) for {otherTimedLock._threadIdentifier}:");
                    stringBuilder.AppendLine(otherTimedLock._stackStr);
                }
            }

            TimedLockMessages.SendTimedOutMessage(stringBuilder.ToString());
        }

        /// <summary>
        /// Sets the lock timeout handles.
        /// </summary>
        public static void SetLockTimeoutHandlers(Func<bool> onThreadWithMessageLoop, Action onUIThreadLockTimeout)
        {
            // null is accepted. Callers invoke through ?., so a null predicate counts as no
            // message loop and a null action is skipped.
            _OnThreadWithMessageLoop = onThreadWithMessageLoop;
            _OnThreadLockTimeout = onUIThreadLockTimeout;
        }

        /// <summary>
        /// Sets the automatic entry stack trace collection flag.<br />
        /// If true, stack traces will be collected automatically whenever calling
        /// a TimedLock.Lock function.
        /// </summary>
        /// <param name="collectEntryStackTraces"></param>
        public static void SetCollectEntryStackTraces(bool collectEntryStackTraces)
        {
            _CollectEntryStackTraces = collectEntryStackTraces;
        }

        private TimedLock(object o, StackTrace st, int id, string threadName)
        {
            _target = o;
            // The constant doubles as the marker SendTimedLockMessage tests for.
            _stackStr = st?.ToString() ?? StackTraceNotCollected;
            // Example: "Unnamed - Thread 7".
            _threadIdentifier = $"{((threadName is null) ? "Unnamed" : threadName)} - Thread {id}";
        }

        public void Dispose()
        {
            try
            {
                // Exit comes before bookkeeping. A new holder may therefore append before this
                // entry is removed, and its list briefly shows both.
                Monitor.Exit(_target);

                if (_LockedThreads.ContainsKey(_target))
                {
                    lock (_ListLock)
                    {
                        _LockedThreads[_target].Remove(this);

                        if (_LockedThreads[_target].Count == 0)
                        {
                            _LockedThreads.TryRemove(_target, out var timedLocks);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }

                // Unlike Lock, failures here are reported but not rethrown. This includes Exit on
                // a thread not owning the monitor, or on a default instance.
                TimedLockMessages.SendLockExceptionMessage(e);
            }
        }
        #endregion
    }
    #endregion
}
