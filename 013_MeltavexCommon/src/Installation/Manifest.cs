/*
 * Base for serializable installation manifests that track an install status and the time it last
 * changed, with both values guarded by one lock. Setting InstallStatus stamps the current UTC
 * time, so a new manifest starts as Pending with its creation time.
 */
using System;

namespace Meltavex.Common.Installation
{
    [Serializable]
    public abstract class Manifest
    {
        #region Install Status
        [System.Xml.Serialization.XmlAttribute("installStatus")]
        public InstallationStatus InstallStatus
        {
            get 
            {
                lock (_statusLock)
                {
                    return _installStatus;
                }
            }
            set 
            {
                lock (_statusLock)
                {
                    _installStatus = value;
                    // Any status assignment, even to the same value, resets the timestamp; setting
                    // InstallStatus after InstallStatusChangedUTC overwrites a restored time.
                    _installStatusChangedUTC = DateTime.UtcNow;
                }
            }
        }

        [System.Xml.Serialization.XmlAttribute("installStatusUTC")]
        public virtual DateTime InstallStatusChangedUTC
        {
            get
            {
                lock (_statusLock)
                {
                    return _installStatusChangedUTC;
                }
            }
            // Lets a stored time be restored directly without changing the status.
            set
            {
                lock (_statusLock)
                {
                    _installStatusChangedUTC = value;
                }
            }
        }
        #endregion

        protected InstallationStatus _installStatus;
        protected DateTime _installStatusChangedUTC;
        protected object _statusLock = new object();

        public Manifest()
        {
            InstallStatus = InstallationStatus.Pending; // call the setter to update the status changed.
        }
    }
}
