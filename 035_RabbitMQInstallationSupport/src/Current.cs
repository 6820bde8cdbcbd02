/*
 * Holds the shared service instances that the scenarios, shell, file system and version manager
 * reach through static properties. DefaultInit fills only the properties that are still null, so
 * an instance assigned beforehand is kept. It must run before IsRabbitMqInstalled or any other
 * member that reads these properties.
 */
using Meltavex.Instrumentation;
using RabbitMQ.InstallationSupport.Shell;
using System.Linq;

namespace RabbitMQ.InstallationSupport
{
    public static class Current
    {
        public static ILogging Logger { get; set; }
        public static IShell Shell { get; set; }
        public static IFileSystem FileSystem { get; set; }

        public static IVersionManager VersionManager { get; set; }

        /// <summary>
        /// True when the version manager reports at least one RabbitMQ version. Reading it while
        /// VersionManager is null throws NullReferenceException.
        /// </summary>
        public static bool IsRabbitMqInstalled => VersionManager.GetInstalledRabbitMqVersions().Any();

        public static void DefaultInit(bool verboseMode)
        {
            Logger = Logger ?? Logging.Default;
            Shell = Shell ?? new SystemShell(verboseMode);
            FileSystem = FileSystem ?? new FileSystem();
            VersionManager = VersionManager ?? new VersionManager();
            Settings = Settings ?? new RabbitMqSettings();
        }

        public static IRabbitMqSettings Settings { get; set; }
    }
}
