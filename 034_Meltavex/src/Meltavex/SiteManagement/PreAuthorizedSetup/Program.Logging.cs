using System.IO;
using System.Reflection;
using Meltavex.Instrumentation;
using Serilog;

namespace Meltavex.SiteManagement.PreAuthorizedSetup
{
    internal static partial class Program
    {
        const string logFilename = "PreAuthorizedSetup.log.txt";

        /// <summary>
        /// The log file beside the program's assembly.
        /// </summary>
        public static string LogFilePath => Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), logFilename);

        /// <summary>
        /// Sends Logging.Default to a Serilog file sink writing LogFilePath.
        /// </summary>
        private static void EnableFileLogging()
        {
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.File(LogFilePath)
                .CreateLogger();
            LoggingConfigurator.ConfigureForUtilities();
        }
    }
}
