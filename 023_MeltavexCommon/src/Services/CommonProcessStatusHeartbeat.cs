using System;
using System.ComponentModel;
using System.Threading;
using Meltavex.Common.Interfaces;

namespace Meltavex.Common.Services
{
    /// <summary>
    /// Stamps the provider's status with the current UTC time every ten seconds, starting at once,
    /// until disposed.
    /// </summary>
    public class CommonProcessStatusHeartbeat : IDisposable
    {
        #region Constructor and Dispose Pattern

        public CommonProcessStatusHeartbeat(ICommonProcessStatusProvider statusProvider)
        {
            if (statusProvider == null)
            {
                throw new ArgumentNullException("statusProvider", "A valid status provider argument must be specified");
            }

            // Assigned before the timer is created: with a zero due time the first callback can
            // run on a pool thread before the constructor returns.
            _statusProvider = statusProvider;

            //// Create a new monitor that will pulse the heart
            _heartbeatTimer = new Timer(UpdateHeartbeat, null, new TimeSpan(0, 0, 0), new TimeSpan(0, 0, 10));
        }

        /// <summary>
        /// Stops the timer but leaves the provider alone. A callback already queued may still run
        /// once after this returns.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // NOTE!  Do not dispose of the service provider in here, because the restart capability (Wait for)
                    //        could cause things to become disposed that we dont want.  EG A Dispose is called here, but
                    //        terminate is called elsewhere (EG click on STOP button in windows service first)

                    if (_components != null)
                    {
                        _components.Dispose();
                    }

                    // Kill that monitor
                    _heartbeatTimer.Dispose();
                }
                _disposed = true;
            }
        }
        #endregion

        #region Private Methods
        #region UpdateHeartbeat()
        /// <summary>
        /// Runs on a thread-pool thread. Any failure is swallowed, so that beat is skipped and the
        /// next tick tries again.
        /// </summary>
        private void UpdateHeartbeat(object stateInfo)
        {
            try
            {
                //// Execute heartbeat update

                var processStatus = _statusProvider.GetCommonProcessStatus();

                // The provider may hand out a copy, so the new time counts only once it is set
                // back below.
                processStatus.Heartbeat = DateTime.UtcNow;

                _statusProvider.SetCommonProcessStatus(processStatus);
            }
            catch (Exception)
            {
                return;
            }
        }
        #endregion

        #endregion

        #region Private Fields

        private Timer _heartbeatTimer;
        private ICommonProcessStatusProvider _statusProvider;

        //// Dispose Pattern
        private bool _disposed;
        private Container _components;

        #endregion
    }
}
