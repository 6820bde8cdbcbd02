using System;
using System.Runtime.Serialization;
using System.Security.Principal;

namespace Meltavex.Instrumentation
    {
    /// <summary>
    /// An extended audit info object that can be transferred over a WCF interface
    /// </summary>
    [DataContract]
    [Serializable]
    public class AuditInfo : Audit
        {
        /// <summary>
        /// Uses the current culture's short date format, so the text differs between machines.
        /// </summary>
        public String Date { get { return TimeStamp.Date.ToShortDateString(); } }
        }
    }
