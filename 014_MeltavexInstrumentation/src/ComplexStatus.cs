/*
 * Holds a status snapshot tagged with a statistic name, the name of the process's assembly and an
 * optional update time, and can be cloned into an independent copy.
 */
using System;
using System.Reflection;

namespace Meltavex.Instrumentation
{
    public class ComplexStatus : ICloneable
    {
        public ComplexStatus()
        {
            StatisticName = "Meltavex.Diagnostics";
            // GetEntryAssembly returns null when no managed entry point started the process, so
            // the executing assembly supplies the name instead.
            Assembly assemb = Assembly.GetEntryAssembly();
            if (assemb == null)
                assemb = Assembly.GetExecutingAssembly();

            ProcessName = assemb.GetName().Name;
        }

        public string StatisticName { get; set; }
        public string ProcessName { get; set; }
        public DateTime? LastUpdated { get; set; }

        #region ICloneable Members

        /// <summary>
        /// The new instance's constructor defaults are all overwritten by CopyFrom.
        /// </summary>
        object ICloneable.Clone()
        {
            ComplexStatus status = new ComplexStatus();
            status.CopyFrom(this);
            return status;
        }

        #endregion

        public void CopyFrom(ComplexStatus from)
        {
            this.StatisticName = from.StatisticName;
            this.ProcessName = from.ProcessName;
            this.LastUpdated = from.LastUpdated;
        }
    }
}
