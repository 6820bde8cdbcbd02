namespace Meltavex.Common.Installation
{
    /// <summary>
    /// Installation plug-in
    /// </summary>
    public interface IInstallationPlugIn
    {
        /// <summary>
        /// Install
        /// </summary>
        void Install(string productName, string productVersion, string packageName);

        /// <summary>
        /// Uinstall
        /// </summary>
        void UnInstall(string productName, string productVersion, string packageName);
    }

    /// <summary>
    /// Installation plug-in
    /// </summary>
    public interface IInstallationPlugIn2
    {
        /// <summary>
        /// Install
        /// </summary>
        void Install(string productName, string productVersion, string packageName);

        /// <summary>
        /// Uinstall
        /// </summary>
        void UnInstall(string productName, string productVersion, string packageName);

        /// <summary>
        /// Event for notification of install status.
        /// </summary>
        event System.EventHandler<NotificationEventArgs> Notify;
    }
}
