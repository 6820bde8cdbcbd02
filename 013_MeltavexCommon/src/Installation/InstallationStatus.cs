namespace Meltavex.Common.Installation
{
    /// <summary>
    /// InstallationStatus defines the current status of an Install or TelbevexApplication.
    /// </summary>
    public enum InstallationStatus
    {
        /// <summary>
        /// Numbers are explicit so each status keeps its value if members are reordered; Unknown is
        /// the zero default.
        /// </summary>
        Unknown = 0,
        Error = 1,
        Downloading = 2,
        Processing = 3,
        Waiting = 4,
        Installed = 5,
        Prepared = 6,
        Pending = 7,
        PostProcessing = 8,
    }
}
