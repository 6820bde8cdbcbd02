/*
 * Gives installation plug-ins a remotable base that implements IInstallationPlugIn2. It forwards
 * Install and UnInstall to protected abstract methods and keeps Notify subscribers in a private
 * delegate.
 */
using System;

namespace Meltavex.Common.Installation
{
    /// <summary>The base class implementation for the IInstallationPlugIn abstraction.</summary>
    public abstract class PlugInBase : MarshalByRefObject, IInstallationPlugIn2
    {
        #region IPlugIn Members

        /// <summary>
        /// The explicit accessors combine subscribers into _notify, which the protected Notify
        /// method raises.
        /// </summary>
        event EventHandler<NotificationEventArgs> IInstallationPlugIn2.Notify
        {
            add { _notify += value; }
            remove { _notify -= value; }
        }

        void IInstallationPlugIn2.Install(string productName, string productVersion, string packageName)
        {
            Install(productName, productVersion, packageName);
        }

        void IInstallationPlugIn2.UnInstall(string productName, string productVersion, string packageName)
        {
            UnInstall(productName, productVersion, packageName);
        }
        #endregion

        #region Abstract methods
        protected abstract void Install(string productName, string productVersion, string packageName);
        protected abstract void UnInstall(string productName, string productVersion, string packageName);
        #endregion

        #region Notification
        private EventHandler<NotificationEventArgs> _notify;
       /// <summary>
       /// Raises the event with this object as sender; when there are no subscribers, nothing
       /// happens. Only the two-argument NotificationEventArgs is built, so its Exception stays
       /// null.
       /// </summary>
       protected virtual void Notify(NotificationEventArgs.NotificationTypes notificationType, string message)
        {
            // Notify any event listeners.
            if (_notify != null)
            {
                _notify(this, new NotificationEventArgs(notificationType, message));
            }
        }
        #endregion
    }
}
