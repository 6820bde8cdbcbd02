using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Meltavex.BackgroundJobs;
using Meltavex.Instrumentation.Tasks;
using Meltavex.Threading;
using Meltavex.Threading.Extensions;
using Xunit;

namespace Meltavex.Tests.Diagnostics
{
    public class TaskAndJobTests
    {
        // Tasks run in order; a failing task is retried until it succeeds before the next one starts.
        [Fact]
        public void TaskManagerRetriesFailingTasksInOrder()
        {
            var log = new List<string>();
            int tries = 0;
            var manager = new TaskManager(new[]
            {
                new RetryTask(() => { log.Add("connect " + ++tries); if (tries < 3) throw new TimeoutException(); }, "Connect", TimeSpan.FromMilliseconds(20)),
                new RetryTask(() => log.Add("finish"), "Finish", TimeSpan.FromMilliseconds(20)),
            }, false);
            var completed = new List<string>();
            manager.TaskCompleted += (s, e) => completed.Add(manager.LastTaskCompleted);

            manager.Run();

            Assert.Equal(new[] { "connect 1", "connect 2", "connect 3", "finish" }, log);
            Assert.Equal(new[] { "Connect", "Finish" }, completed);
            Assert.Equal(DateTimeKind.Local, manager.LastTaskCompletionTime.Kind);
        }

        // A hung task: Stop without abort reports it, Stop with abort ends the thread.
        [Fact]
        public void TaskManagerStopRefusesThenAbortsAHungTask()
        {
            var started = new ManualResetEventSlim();
            Thread worker = null;
            var manager = new TaskManager(new[] { new RetryTask(() => { worker = Thread.CurrentThread; started.Set(); Thread.Sleep(Timeout.Infinite); }, "Hang", TimeSpan.Zero) }, true);
            manager.Run();
            Assert.True(started.Wait(5000));
            Assert.Equal("Hang", manager.CurrentTaskName);
            Assert.Throws<ApplicationException>(() => manager.Stop(false, TimeSpan.FromMilliseconds(100)));
            manager.Stop(true, TimeSpan.FromMilliseconds(100));
            Assert.True(worker.Join(5000));
            Assert.Null(manager.LastTaskCompleted);
        }

        // The licence task stays in force: without a vendor licence it fails, so the task manager keeps retrying it.
        [Fact]
        public void ValidateLicenseTaskRefusesWithoutLicence()
        {
            Assert.ThrowsAny<Exception>(() => new ValidateLicenseTask().Run());
        }

        class Job : BackgroundJobBase
        {
            readonly bool _ignoreQuit;
            public Thread Thread;
            public Job(string name, bool ignoreQuit, bool abortable) : base(name) { _ignoreQuit = ignoreQuit; IsAbortable = abortable; Interval = TimeSpan.FromMilliseconds(10); }
            public readonly ManualResetEventSlim Release = new ManualResetEventSlim();
            public override bool TryAction(WaitHandle quitHandle)
            {
                Thread = Thread.CurrentThread;
                if (_ignoreQuit) Release.Wait();
                return true;
            }
        }

        // Jobs run until Stop; one that ignores the quit signal is aborted once the wait is spent, unless it is not abortable.
        [Fact]
        public void BackgroundJobManagerStopsAndAbortsJobs()
        {
            var polite = new Job("Polite", false, true);
            var busy = new Job("Busy", true, true);
            var pinned = new Job("Pinned", true, false);
            var manager = new BackgroundJobManager();
            manager.AddJob(polite);
            manager.AddJob(busy);
            manager.AddJob(pinned);
            manager.Start();
            Assert.Throws<NotSupportedException>(() => manager.AddJob(new Job("Late", false, true)));
            Assert.True(SpinWait.SpinUntil(() => polite.RunCount > 1 && busy.Thread != null && pinned.Thread != null, 5000));
            Assert.Equal(new[] { "Polite", "Busy", "Pinned" }, manager.GetManagedJobNames());

            manager.Stop(TimeSpan.FromSeconds(1));

            Assert.True(polite.Thread.Join(5000));
            Assert.True(busy.Thread.Join(5000));
            Assert.False(pinned.Thread.Join(200));
            pinned.Release.Set();
            Assert.True(pinned.Thread.Join(5000));
            Assert.Equal(1, pinned.SuccessCount);

            // Start after Stop runs the jobs again.
            long runs = polite.RunCount;
            busy.Release.Set();
            manager.Start();
            Assert.True(SpinWait.SpinUntil(() => polite.RunCount > runs, 5000));
            manager.Stop(TimeSpan.FromSeconds(1));
        }

        class FailingJob : BackgroundJobBase
        {
            public FailingJob() : base("Failing") { }
            public override bool TryAction(WaitHandle quitHandle) => throw new InvalidOperationException();
        }

        // A run that throws counts as an unsuccessful run instead of ending the job's thread.
        [Fact]
        public void JobRunThatThrowsCountsAsFailed()
        {
            var job = new FailingJob();
            ((IBackgroundJob)job).Run(new ManualResetEvent(true));
            Assert.Equal((1, 0), (job.RunCount, job.SuccessCount));
        }

        // A thread waiting on a TimedLock reports who holds it, then gets the lock once it is released.
        [Fact]
        public void TimedLockReportsTheHolderThenAcquires()
        {
            var target = new object();
            var messages = new List<string>();
            TimedLockMessages.LockTimedOutHandler handler = m => { lock (messages) messages.Add(m); };
            TimedLockMessages.LockTimedOutEvent += handler;
            try
            {
                var held = new ManualResetEventSlim();
                var holder = new Thread(() =>
                {
                    using (TimedLock.Lock(target)) { held.Set(); SpinWait.SpinUntil(() => messages.Count > 0, 5000); }
                }) { Name = "Holder" };
                holder.Start();
                held.Wait();
                using (TimedLock.Lock(target, null, 100))
                    Assert.True(Monitor.IsEntered(target));
                holder.Join();
            }
            finally
            {
                TimedLockMessages.LockTimedOutEvent -= handler;
            }
            Assert.Contains("Timeout is 100 milliseconds.", messages[0]);
            Assert.Contains("Holder - Thread", messages[0]);
            Assert.Contains("has the lock.", messages[0]);
        }

        // Cancellable waits: a signalled handle cancels the token, and WaitAsync gives up on a task that never ends.
        [Fact]
        public void CancellableWaitsEndOnSignal()
        {
            var signal = new ManualResetEvent(false);
            using (var wait = new CancellableWaitHandle(signal))
            {
                var never = new TaskCompletionSource<int>().Task;
                var waiting = never.WaitAsync(wait.CancellationToken);
                signal.Set();
                Assert.ThrowsAny<OperationCanceledException>(() => waiting.GetAwaiter().GetResult());
            }
            Assert.Equal(5, Task.FromResult(5).WaitAsync(new CancellationTokenSource().Token).Result);
        }
    }
}
