/*
 * Holds one process's status record: statistic name, process name and last heartbeat time. The
 * constructor given true fills all three from the running assembly and the current UTC clock.
 * Given false, it leaves them null and default so Clone can copy values in. The properties are
 * implemented explicitly, so they can be read and written only through ICommonProcessStatus.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using Meltavex.Common.Interfaces;

namespace Meltavex.Common.Services
{
    public class CommonProcessStatus : ICommonProcessStatus, ICloneable
    {
        #region Constructor

        public CommonProcessStatus(bool initializeDiscoverableProperties)
        {
            if (initializeDiscoverableProperties)
            {
                ((ICommonProcessStatus)this).StatisticName = "Meltavex.Diagnostics";

                //// Resolve ProcessName
                var executingAssembly = Assembly.GetEntryAssembly();
                // GetEntryAssembly returns null when the process was not started from a managed
                // executable, so the assembly running this code supplies the name instead.
                if (executingAssembly == null)
                {
                    executingAssembly = Assembly.GetExecutingAssembly();  // Hack for running in scripting or windows service host
                }
                ((ICommonProcessStatus)this).ProcessName = executingAssembly.GetName().Name;

                ((ICommonProcessStatus)this).Heartbeat = DateTime.UtcNow;
            }
        }

        #endregion

        #region ICommonProcessStatus Members
        string ICommonProcessStatus.StatisticName { get; set; }
        string ICommonProcessStatus.ProcessName { get; set; }
        DateTime ICommonProcessStatus.Heartbeat { get; set; }


        #endregion

        #region ICloneable Members

        object ICloneable.Clone()
        {
            return this.Clone();
        }

        #endregion

        /// <summary>
        /// Copies the three values into a fresh instance; strings are immutable, so the copy shares
        /// nothing changeable with the original.
        /// </summary>
        public CommonProcessStatus Clone()
        {
            var clone = new CommonProcessStatus(false);

            ((ICommonProcessStatus)clone).StatisticName = ((ICommonProcessStatus)this).StatisticName;
            ((ICommonProcessStatus)clone).ProcessName = ((ICommonProcessStatus)this).ProcessName;
            ((ICommonProcessStatus)clone).Heartbeat = ((ICommonProcessStatus)this).Heartbeat;

            return clone;
        }

        #region Dispose Pattern
        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            // This flag makes every Dispose call after the first do nothing.
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_components != null) { _components.Dispose(); }
                }
                _disposed = true;
            }
        }
        #endregion

        #region Data Members
        private Container _components;

        //// Dispose Pattern
        private bool _disposed;
        #endregion
    }
}
