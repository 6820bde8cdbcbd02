using System;
using System.Diagnostics;
using System.IO;
using Meltavex.Common.Configuration;
using Meltavex.Instrumentation;

namespace Meltavex.Database.Management.RabbitMq
{
    /// <summary>
    /// Starts the RabbitMQ update utility of the installed package, the way
    /// PgDatabase.UpdatePostgreSqlBinaries starts the PostgreSQL one.
    /// </summary>
    public static class RabbitMqMaintenanceHelper
    {
        private const string RabbitMqUpdateUtil = "RabbitMQUpdate\\RabbitMQUpdateUtil.exe";

        // Every database's processor asks for the update in the same pass; one start serves them
        // all for 12 hours.
        private static DateTime _NextUpdateCheckUtc = DateTime.MinValue;

        public static void UpdateRabbitMqBinaries()
        {
            if (_NextUpdateCheckUtc > DateTime.UtcNow)
            {
                Logging.Default.Verbose("Ignoring RabbitMQ update requests until " + _NextUpdateCheckUtc.ToLocalTime().ToString());
                return;
            }
            string updateUtilPath = Path.Combine(PackageSettings.InstallPath, RabbitMqUpdateUtil);
            ProcessStartInfo startInfo = new ProcessStartInfo(updateUtilPath)
            {
                Arguments = "--noprompt",
                WorkingDirectory = Path.GetDirectoryName(updateUtilPath),
                UseShellExecute = false,
                CreateNoWindow = true
            };

            try
            {
                _NextUpdateCheckUtc = DateTime.UtcNow + TimeSpan.FromHours(12);
                Process process = new Process { StartInfo = startInfo };
                process.Start();
            }
            catch (Exception exp)
            {
                // The utility logs its own failures; a missing utility only means no update.
                Trace.WriteLine(exp);
            }
        }
    }
}
