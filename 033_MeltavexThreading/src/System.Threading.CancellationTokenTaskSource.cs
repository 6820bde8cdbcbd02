/*
 * Turns a CancellationToken into a Task that becomes cancelled when the token does and otherwise
 * never completes. Disposing the source removes the token registration.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Meltavex.Threading
{
    #region CancellationTokenTaskSource
    public sealed class CancellationTokenTaskSource<T> : IDisposable
    {
        private readonly IDisposable _registration;

        public CancellationTokenTaskSource(CancellationToken cancellationToken)
        {
            // An already-cancelled token gets a finished cancelled task and no registration, so
            // Dispose has nothing to release.
            if (cancellationToken.IsCancellationRequested)
            {
                Task = System.Threading.Tasks.Task.FromCanceled<T>(cancellationToken);
                return;
            }

            // If the token is cancelled between the check above and Register, Register runs the
            // callback at once, so the task still ends cancelled.
            var tcs = new TaskCompletionSource<T>();
            _registration = cancellationToken.Register(() =>
                tcs.TrySetCanceled(cancellationToken));
            Task = tcs.Task;
        }

        public Task<T> Task { get; }

        public void Dispose()
        {
            _registration?.Dispose();
        }
        #endregion
    }
}
