using System.ServiceProcess;

namespace Meltavex.Common.Installation
{
    /// <summary>
    /// Interface for managing services
    /// </summary>
    public interface IServiceManagement
    {
        /// <summary>
        /// Stops all Performance Archive services
        /// </summary>
        void StopServices();

        /// <summary>
        /// Stops all Performance Archive services, except the specified excemptions
        /// </summary>
        void StopServices(params string[] servicesToExclude);

        /// <summary>
        /// Start services
        /// </summary>
        void StartServices();

        /// <summary>
        /// Start services
        /// </summary>
        void StartServices(params string[] servicesToExclude);

        /// <summary>
        /// Restarts services
        /// </summary>
        void RestartServices();
    }
}
