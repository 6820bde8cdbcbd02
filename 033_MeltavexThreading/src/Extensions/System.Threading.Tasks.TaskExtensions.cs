/*
 * Lets a caller stop awaiting a task once a token is cancelled, without cancelling the task
 * itself. Each public WaitAsync overload takes a shortcut where it can. A token that can never
 * cancel returns the original task, and an already-cancelled token returns a cancelled task.
 * Otherwise DoWaitAsync races the task against a CancellationTokenTaskSource task, then disposes
 * the source to remove its token registration.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Meltavex.Threading.Extensions
{
    public static class TaskExtensions
    {
        /// <summary>
        /// <see cref="Task.Wait()"/> allows us to cancel the task with a <see cref="CancellationToken"/> repsonsive to
        /// changes in its value.
        /// </summary>
        public static Task WaitAsync(this Task task, CancellationToken cancellationToken)
        {
            if (task is null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            // A token that can never be cancelled adds nothing, so the caller awaits the original
            // task directly.
            if (!cancellationToken.CanBeCanceled)
            {
                return task;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled(cancellationToken);
            }

            return DoWaitAsync(task, cancellationToken);
        }

        /// <inheritdoc cref="WaitAsync(Task, CancellationToken)"/>
        public static Task<TR> WaitAsync<TR>(this Task<TR> task, CancellationToken cancellationToken)
        {
            if (task is null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            if (!cancellationToken.CanBeCanceled)
            {
                return task;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled<TR>(cancellationToken);
            }

            return DoWaitAsync(task, cancellationToken);
        }

        private static async Task<TResult> DoWaitAsync<TResult>(Task<TResult> task,
            CancellationToken cancellationToken)
        {
            using var cts = new CancellationTokenTaskSource<TResult>(cancellationToken);
            
            // WhenAny yields whichever task finished first, and the second await rethrows its
            // fault or cancellation; on cancellation the original task keeps running unobserved.
            return await await Task
                .WhenAny(task, cts.Task)
                .ConfigureAwait(false);
        }

        private static async Task DoWaitAsync(Task task, CancellationToken cancellationToken)
        {
            // object only fills the type parameter, since just the cancellation of this task
            // matters.
            using var cts = new CancellationTokenTaskSource<object>(cancellationToken);

            await await Task
                .WhenAny(task, cts.Task)
                .ConfigureAwait(false);
        }
    }
}
