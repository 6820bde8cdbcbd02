using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

namespace Meltavex.Utilities
{
    /// <summary>
    /// Monitors the free space on a given file system at regular intervals.  Provides events
    /// when there is limited free space available.  
    /// </summary>
    public class FreeSpaceMonitor
    {
        // Members
        private int _freeSpaceMB = Int32.MaxValue;
        private TimeSpan _interval = TimeSpan.FromMinutes(1.0);
        private ManualResetEvent _shutdown = new ManualResetEvent(false);

        private int _totalAvailableMB;
        private int _usedMB;
        private string _path;
        private bool _minimumAlertSent;

        /// <summary>
        /// Gets the warning free space threshold in gigabytes.  When the free space is below this amount
        /// the FreeSpaceWarning event will be signaled.
        /// </summary>
        /// <value>The warning free space gb.</value>
        public int WarningFreeSpaceGB { get; private set; }

        /// <summary>
        /// Gets the critical free space threshold in gigabytes.  When the free space is below this amount
        /// the FreeSpaceCritical event will be signaled.
        /// </summary>
        /// <value>The critical free space gb.</value>
        public int CriticalFreeSpaceGB { get; private set; }

        /// <summary>
        /// Gets the minimum free space threshold in gigabytes.  When the free space is below this amount
        /// the FreeSpaceMinimum event will be signaled.
        /// </summary>
        /// <value>The minimum free space gb.</value>
        public int MinimumFreeSpaceGB { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FreeSpaceMonitor" /> class.
        /// </summary>
        /// <param name="path">The path to monitor.</param>
        /// <param name="minimumFreeSpaceGB">The minimum free space.</param>
        /// <param name="warningFreeSpaceGB">The warning free space.</param>
        /// <param name="criticalFreeSpaceGB">The critical free space.</param>
        public FreeSpaceMonitor(string path, int minimumFreeSpaceGB, int warningFreeSpaceGB, int criticalFreeSpaceGB)
        {
            _path = path;
            MinimumFreeSpaceGB = minimumFreeSpaceGB;
            WarningFreeSpaceGB = warningFreeSpaceGB;
            CriticalFreeSpaceGB = criticalFreeSpaceGB;
        }

        /// <summary>
        /// Starts monitoring the free space on the file system
        /// </summary>
        public void Start()
        {
            // Stop signals any running loop and resets FreeSpaceMB to MaxValue before a fresh
            // event is created for the new thread.
            Stop();
            
            ManualResetEvent shutdown = _shutdown = new ManualResetEvent(false);

            Thread thread = new Thread(() => MonitorFileSystem(shutdown));
            thread.Name = "Free Space Monitor";
            // As a background thread, the monitor does not keep the process alive.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Stops the free space monitor.
        /// </summary>
        public void Stop()
        {
            // Signal the event that will terminate the monitor loop
            _shutdown.Set();

            _freeSpaceMB = Int32.MaxValue;
        }

        /// <summary>
        /// Gets the free space on the drive in 1024^2 bytes.  If the monitor is stopped the free drive space MaxValue is returned.
        /// </summary>
        /// <value>The free space.</value>
        public int FreeSpaceMB { get { return _freeSpaceMB; } }

        /// <summary>
        /// The total available MB.
        /// </summary>
        public int TotalAvailableMB { get { return _totalAvailableMB; } }
        
        /// <summary>
        /// The used MB.
        /// </summary>
        public int UsedMB { get { return _usedMB; } }
        
        /// <summary>
        /// The monitored path.
        /// </summary>
        public string MonitoredPath { get { return _path; } }

        #region Events

        /// <summary>
        /// The free space event handler delegate signature.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="currentFreeSpaceMB">The current free space in 1024^2 bytes.</param>
        public delegate void FreeSpaceEventHandler(FreeSpaceMonitor sender, int currentFreeSpaceMB);

        /// <summary>
        /// Occurs on each interval when the free space is explicitly measured.
        /// </summary>
        public event FreeSpaceEventHandler FreeSpaceUpdated;

        /// <summary>
        /// Occurs when the free space first falls below the warning free space.
        /// </summary>
        public event FreeSpaceEventHandler FreeSpaceWarning;

        /// <summary>
        /// Occurs when the free space falls below the critical free space.
        /// </summary>
        public event FreeSpaceEventHandler FreeSpaceCritical;

        /// <summary>
        /// Occurs when the free space falls below the minimum free space.
        /// </summary>
        public event FreeSpaceEventHandler FreeSpaceMinimum;

        /// <summary>
        /// Occurs when the free space rises above the minimum space after having been below the minimum free space.
        /// </summary>
        public event FreeSpaceEventHandler FreeSpaceAvailable;

        /// <summary>
        /// Occurs when an exception is thrown on the monitor thread.
        /// </summary>
        public event ErrorEventHandler ErrorOccurred;

        #endregion Events

        /// <summary>
        /// Gets the free space remaining on the drive which matches the input path.
        /// </summary>
        /// <param name="path">The path used to select the input drive.</param>
        /// <param name="totalBytes">The total bytes on the drive.</param>
        /// <param name="freeBytes">The current free bytes on the specified drive.</param>
        public static void GetDiskSpace(string path, out ulong totalBytes, out ulong freeBytes)
        {
            // Every failure, including a missing ancestor or a failed native call, is rethrown
            // wrapped in ApplicationException. The message carries the path as rewritten by the
            // loop, which may be an ancestor of the one passed in.
            try
            {
                // GetDiskFreeSpaceEx needs an existing directory, so walk up to the nearest
                // existing ancestor, which lies on the same drive. If even the root is missing,
                // GetParent returns null and the loop throws.
                while(!Directory.Exists(path))
                {
                    DirectoryInfo parentInfo = Directory.GetParent(path);
                    if (parentInfo == null)
                    {
                        throw new DirectoryNotFoundException(String.Format(Strings.FreeSpaceMonitor0001, path));
                    }

                    path = parentInfo.FullName;
                }
                
                ulong totalFreeBytes = 0;
                // A zero return means failure. The first out value is the space available to the
                // calling user and is discarded; freeBytes receives the total free bytes on the
                // disk.
                if (0 == GetDiskFreeSpaceEx(path, out totalFreeBytes, out totalBytes, out freeBytes))
                {
                    // Did not receive a valid directory so call Get LastError and raise the corresponding exception
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException(String.Format(Strings.FreeSpaceMonitor0002, path), ex);
            }   
        }

        /// <summary>
        /// Gets the specified free space information including total space and free space.
        /// </summary>
        /// <param name="lpDirectoryName">The directory name for which to retrieve space info. Assumed not to be NULL.</param>
        /// <param name="lpFreeBytesAvailable">A pointer to a variable that will receive the amount of free space available to the calling user. May not be NULL.</param>
        /// <param name="lpTotalNumberOfBytes">A pointer to a variable that will receive the total number of bytes on the disk that contains the directory identified by the lpDirectoryName parameter. May be NULL.</param>
        /// <param name="lpTotalNumberOfFreeBytes">A pointer to a variable that will receive the total number of free bytes on the disk identified by the lpDirectoryName parameter. May be NULL.</param>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int GetDiskFreeSpaceEx(string lpDirectoryName,
            out ulong lpFreeBytesAvailable,
            out ulong lpTotalNumberOfBytes,
            out ulong lpTotalNumberOfFreeBytes);
        

        /// <summary>
        /// Monitors the file system.
        /// </summary>
        private void MonitorFileSystem(ManualResetEvent shutdown)
        {
            int lastFreeMB = 0;

            // do-while: the first measurement runs at once when the thread starts. Later passes
            // wait for the interval or for Stop.
            do
            {
                try
                {
                    // The monitored directory is created on each pass, so removing it does not
                    // stop measurement. If creation fails, the catch handles it and the loop backs
                    // off.
                    Directory.CreateDirectory(_path);

                    ulong totalBytes = 0;
                    ulong freeBytes = 0;
                    GetDiskSpace(_path, out totalBytes, out freeBytes);

                    // 1048576 is 1024^2, and integer division truncates. For example,
                    // 5,368,709,123 free bytes becomes 5120 MB.
                    _freeSpaceMB = (int) (freeBytes/1048576);
                    _totalAvailableMB = (int) (totalBytes/1048576);
                    _usedMB = _totalAvailableMB - _freeSpaceMB;

                    OnFreeSpaceUpdated();

                    // Thresholds are in GB and are compared in MB; a minimum of 2 GB means below
                    // 2048 MB. Minimum is tested first, so while below it neither critical nor
                    // warning is raised. Minimum is raised again on every pass, not only on the
                    // first.
                    if (_freeSpaceMB < MinimumFreeSpaceGB*1024)
                    {
                        _minimumAlertSent = true;
                        OnFreeSpaceMinimum();
                    }
                    else if (_minimumAlertSent)
                    {
                        _minimumAlertSent = false;
                        OnFreeSpaceAvailable();
                    }
                    else if (_freeSpaceMB < CriticalFreeSpaceGB*1024)
                    {
                        // Critical and warning are raised again only when the free MB has changed
                        // since the last pass. A steady value stays quiet. lastFreeMB starts at 0,
                        // so the first pass below a limit fires unless free space is exactly 0.
                        if (lastFreeMB != _freeSpaceMB)
                        {
                            OnFreeSpaceCritical();
                        }
                    }
                    else if (_freeSpaceMB < WarningFreeSpaceGB*1024)
                    {
                        if (lastFreeMB != _freeSpaceMB)
                        {
                            OnFreeSpaceWarning();
                        }
                    }

                    // lastFreeMB is not updated when a pass throws.
                    lastFreeMB = _freeSpaceMB;
                    // A successful pass restores the normal one-minute poll after any error
                    // back-off.
                    _interval = TimeSpan.FromMinutes(1.0);
                }
                catch (Exception ex)
                {
                    OnErrorOccurred(ex);
                    // After an error the next attempt waits ten minutes, and the error event is
                    // raised again on each failing pass.
                    _interval = TimeSpan.FromMinutes(10.0);
                }
            }
            // Wait until shutdown is signaled or until the interval expires
            while (!shutdown.WaitOne(_interval, true));
        }

        /// <summary>
        /// Called when [free space updated].
        /// </summary>
        protected void OnFreeSpaceUpdated()
        {
            // All events are raised on the monitor thread, so handlers that touch UI must marshal
            // to their own thread.
            if (FreeSpaceUpdated != null)
            {
                FreeSpaceUpdated(this, _freeSpaceMB);
            }
        }

        /// <summary>
        /// Called when [free space warning].
        /// </summary>
        protected void OnFreeSpaceWarning()
        {
            if (FreeSpaceWarning != null)
            {
                FreeSpaceWarning(this, _freeSpaceMB);
            }
        }

        /// <summary>
        /// Called when [free space critical].
        /// </summary>
        protected void OnFreeSpaceCritical()
        {
            if (FreeSpaceCritical != null)
            {
                FreeSpaceCritical(this, _freeSpaceMB);
            }
        }

        /// <summary>
        /// Called when [free space minimum].
        /// </summary>
        protected void OnFreeSpaceMinimum()
        {
            if (FreeSpaceMinimum != null)
            {
                FreeSpaceMinimum(this, _freeSpaceMB);
            }
        }

        /// <summary>
        /// Called when [free space available].
        /// </summary>
        protected void OnFreeSpaceAvailable()
        {
            if (FreeSpaceAvailable != null)
            {
                FreeSpaceAvailable(this, _freeSpaceMB);
            }
        }

        /// <summary>
        /// Called when [error occurred].
        /// </summary>
        /// <param name="ex">The ex.</param>
        protected void OnErrorOccurred(Exception ex)
        {
            if (ErrorOccurred != null)
            {
                ErrorOccurred(this, new ErrorEventArgs(ex));
            }
        }
    }
}
