using System;
using System.Threading;

namespace Meltavex.Threading
{
    #region CancellableWaitHandle
    /// <summary>
    /// Cancels the registered operation after the provided <see cref="WaitHandle"/> signals.<br/>
    /// <br/>
    /// The <see cref="CancellationToken"/> from this handle is expected to be passed to a barrier for some<br/>
    /// operation in progress, e.g., if waiting for a port to respond, this handle could be used to cancel<br/>
    /// the <see cref="Task"/> if another <see cref="CancellableOperation"/> fails, so that we don't continue<br/>
    /// waiting until the timer expires.
    /// </summary>
    public class CancellableWaitHandle : IDisposable
    {
        private bool _isDisposed;
        private readonly RegisteredWaitHandle _registeredHandle;
        private readonly CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// The token is cancelled only when the handle signals. The pool watches the handle with no
        /// timeout (-1) and fires at most once (executeOnlyOnce true).
        /// </summary>
        public CancellableWaitHandle(WaitHandle handle)
        {
            _cancellationTokenSource = new CancellationTokenSource();

            // The source is passed as the callback state, so the callback cancels this instance's
            // source.
            _registeredHandle = ThreadPool.RegisterWaitForSingleObject(handle, (state, _) =>
            {
                // A Dispose that came first leaves nothing to cancel.
                try { ((CancellationTokenSource)state).Cancel(); } catch (ObjectDisposedException) { }
            }, _cancellationTokenSource, -1, true);
        }

        /// <param name="maxWaitTime">The maximum amount of time to wait until the <see cref="WaitHandle"/> is signalled.</param>
        public CancellableWaitHandle(WaitHandle handle, TimeSpan maxWaitTime)
        {
            // This source also cancels itself after maxWaitTime, so the token is cancelled by
            // whichever comes first: the signal or the time limit.
            _cancellationTokenSource = new CancellationTokenSource(maxWaitTime);

            _registeredHandle = ThreadPool.RegisterWaitForSingleObject(handle, (state, _) =>
            {
                // A Dispose that came first leaves nothing to cancel.
                try { ((CancellationTokenSource)state).Cancel(); } catch (ObjectDisposedException) { }
            }, _cancellationTokenSource, -1, true);
        }

        /// <summary>
        /// Reading this after Dispose throws ObjectDisposedException, because the source has been
        /// disposed.
        /// </summary>
        public CancellationToken CancellationToken => _cancellationTokenSource.Token;

        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // The pool stops watching the handle before the source it would cancel is
                    // disposed.
                    _registeredHandle?.Unregister(null);
                    _cancellationTokenSource?.Dispose();
                }

                _isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
    #endregion
}
