/*
 * Keeps the product's list of installed Windows services in Installed.Services.txt under the
 * install path, one name per line, and starts or stops those services through ServiceManager. The
 * file's line order is the start order. The stop methods reverse that order and skip any service
 * whose executable file name matches the entry assembly's, so the host running this code is left
 * running. Start and Stop take the services to act on and turn them into exclusions for
 * StartAllExcept and StopAllExcept. The SQL Server service name is derived from a connection
 * string once and cached for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Data.SqlClient;

using Meltavex.Common.Configuration;
using Meltavex.Instrumentation;
using static Meltavex.Instrumentation.Logging;

namespace Meltavex.Common.Installation
{
    public class InstalledServices
    {
        /// <summary>
        /// Throws FileNotFoundException when the list file is missing instead of returning an empty
        /// list.
        /// </summary>
        public static string[] GetInstalledServiceNames()
        {
            FileInfo installedServicesFile = new FileInfo(Path.Combine(new DirectoryInfo(ProductSettings.InstallPath).FullName, "Installed.Services.txt"));

            // If the file doesn't exist
            if (!installedServicesFile.Exists)
            {
                throw new FileNotFoundException("The list of installed services could not be found.", installedServicesFile.FullName);
            }

            return File.ReadAllLines(installedServicesFile.FullName);
        }

        /// <summary>
        /// Replaces the list file; an empty array leaves an empty file, which makes the start and
        /// stop methods do nothing.
        /// </summary>
        public static void SetInstalledServiceNames(string[] serviceNames)
        {
            FileInfo installedServicesFile = new FileInfo(Path.Combine(new DirectoryInfo(ProductSettings.InstallPath).FullName, "Installed.Services.txt"));

            if (installedServicesFile.Exists)
            {
                installedServicesFile.Delete();
            }

            installedServicesFile.Refresh();

            // (Re)create the installed services file.
            using (StreamWriter sw = File.CreateText(installedServicesFile.FullName))
            {
                foreach(string service in serviceNames)
                {
                    sw.WriteLine(service);
                }
            }
        }

        /// <summary>
        /// Stops every listed service whose name is not in exclusions, comparing names
        /// case-insensitively, in reverse file order.
        /// </summary>
        public static void StopAllExcept(string[] exclusions)
        {
            FileInfo currentProcessInfo = new FileInfo(Assembly.GetEntryAssembly().Location);
            string[] serviceNames = GetInstalledServiceNames();
            List<Meltavex.Instrumentation.Service> services = new List<Meltavex.Instrumentation.Service>(serviceNames.Length);
            ServiceManager sm = new ServiceManager();

            List<string> exclusionList = new List<string>();
            foreach (string exclusion in exclusions)
            {
                // Upper-casing both sides makes "Svc" and "SVC" count as the same name.
                exclusionList.Add(exclusion.ToUpper());
            }

            // populate a service list.
            foreach (string serviceName in serviceNames)
            {
                if (!exclusionList.Contains(serviceName.ToUpper()))
                {
                    services.Add(sm.GetService(serviceName));
                }
            }

            // Stop services in reverse order.
            services.Reverse();
            foreach (Meltavex.Instrumentation.Service svc in services)
            {
                // Quotes are stripped from the service's image path so FileInfo can take its file
                // name for the comparison below.
                FileInfo svcExecutable = new FileInfo(svc.Path.Replace("\"", string.Empty));

                // We don't want to stop the process that is doing the HostServices.
                if (svcExecutable.Name.Equals(currentProcessInfo.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    Logging.Default.Verbose(string.Format("Not stopping service {0}.", svc.Name));
                    continue;
                }

                // stop the service.
                Logging.Default.Verbose(string.Format("Stopping service {0}.", svc.Name));
                sm.StopService(svc.Name);
            }

        }

        /// <summary>
        /// Starts every listed service that is not excluded, in file order. It skips services
        /// already reported as Started and those whose start mode begins with D or M.
        /// </summary>
        public static void StartAllExcept(params string[] exclusions)
        {
            // get a list of services from the FILE
            string[] serviceNames = GetInstalledServiceNames();
            ServiceManager sm = new ServiceManager();
            List<Meltavex.Instrumentation.Service> services = new List<Meltavex.Instrumentation.Service>(serviceNames.Length);

            List<string> exclusionList = new List<string>();
            foreach (string exclude in exclusions)
            {
                exclusionList.Add(exclude.ToUpper());
            }

            // populate a service list.
            foreach (string serviceName in serviceNames)
            {
                if (!exclusionList.Contains(serviceName.ToUpper()))
                {
                    services.Add(sm.GetService(serviceName));
                }
            }

            foreach (Meltavex.Instrumentation.Service svc in services)
            {
                // start service if it hasn't already been started.
                if (!svc.Status.Equals("Started", StringComparison.InvariantCultureIgnoreCase))
                {

                    // Only the first letter is checked, so "Disabled" and "Manual" are both
                    // skipped while other modes are started.
                    if (svc.StartMode.ToUpper()[0] == 'D' || svc.StartMode.ToUpper()[0] == 'M')
                    {
                        Logging.Default.Verbose(string.Format("Not starting service {0} because the startup type is set to {1}.", svc.Name, svc.StartMode));
                    }
                    else
                    {
                        Logging.Default.Verbose(string.Format("Starting service {0}.", svc.Name));
                        sm.StartService(svc.Name);
                    }

                }
            }
        }

        /// <summary>
        /// Stops all installed services.
        /// </summary>
        public static void StopAll()
        {
            // get the currently executing process so that
            // we don't stop that process (probably doing HS)!
            FileInfo currentProcessInfo = new FileInfo(Assembly.GetEntryAssembly().Location);

            // Behaves like StopAllExcept with no exclusions: every listed service is stopped in
            // reverse order, sparing the host executable.
            string[] serviceNames = GetInstalledServiceNames();
            List<Meltavex.Instrumentation.Service> services = new List<Meltavex.Instrumentation.Service>(serviceNames.Length);
            ServiceManager sm = new ServiceManager();
            
            // Build a service list.
            foreach (string svcName in serviceNames)
            {
                services.Add(sm.GetService(svcName));
            }

            // stop in reverse order
            services.Reverse();
            foreach (Meltavex.Instrumentation.Service svc in services)
            {
                FileInfo svcExecutable = new FileInfo(svc.Path.Replace("\"", string.Empty));

                // We don't want to stop the process that is doing the HostServices.
                if (svcExecutable.Name.Equals(currentProcessInfo.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    Logging.Default.Verbose(string.Format("Not stopping service {0}.", svc.Name));
                    continue;
                }

                // stop the service.
                Logging.Default.Verbose(string.Format("Stopping service {0}.", svc.Name));
                sm.StopService(svc.Name);
            }
        }

        /// <summary>
        /// Starts all services which are supposed to be installed and running.
        /// </summary>
        public static void StartAll()
        {
            // get a list of services from the FILE
            string[] serviceNames = GetInstalledServiceNames();
            // Behaves like StartAllExcept with no exclusions, starting services in file order.
            List<Meltavex.Instrumentation.Service> services = new List<Meltavex.Instrumentation.Service>(serviceNames.Length);
            ServiceManager sm = new ServiceManager();

            // Build a service list.
            foreach (string svcName in serviceNames)
            {
                services.Add(sm.GetService(svcName));
            }

            // start in the forward order
            foreach (Meltavex.Instrumentation.Service svc in services)
            {
                // start service if it hasn't already been started.
                if (!svc.Status.Equals("Started", StringComparison.InvariantCultureIgnoreCase))
                {

                    if (svc.StartMode.ToUpper()[0] == 'D' || svc.StartMode.ToUpper()[0] == 'M')
                    {
                        Logging.Default.Verbose(string.Format("Not starting service {0} because the startup type is set to {1}.", svc.Name, svc.StartMode));
                    }
                    else
                    {
                        Logging.Default.Verbose(string.Format("Starting service {0}.", svc.Name));
                        sm.StartService(svc.Name);
                    }

                }
            }
        }

        /// <summary>
        /// Stops only the named services, still in reverse file order and still sparing the host
        /// executable; names that are not in the list file are ignored.
        /// </summary>
        public static void Stop(params string[] services)
        {
            StopAllExcept(ToExclusions(services));
        }

        public static void Start(params string[] services)
        {
            StartAllExcept(ToExclusions(services));
        }

        /// <summary>
        /// Exclusions are every listed service not named in inclusions. This comparison is
        /// case-sensitive, unlike the upper-cased one in the AllExcept methods. For a list A, B, C
        /// and inclusions B, the exclusions are A and C.
        /// </summary>
        private static string[] ToExclusions(string[] inclusions)
        {
            var installedServices = GetInstalledServiceNames();
            return installedServices.Where(svc => inclusions.Contains(svc) == false).ToArray();
        }

        /// <summary>
        /// Shared by all callers; once set, it is returned on every later call whatever connection
        /// string is passed.
        /// </summary>
        private static string _sqlServerServiceName; // The is calculated on the first request for it and then it is cached.
        public static string GetSqlServerServiceName()
        {
            return GetSqlServerServiceName(new ProductSettings().ConnectionString);
        }
        public static string GetSqlServerServiceName(string connectionString)
        {
            if (_sqlServerServiceName == null)
            {
                // A data source without a backslash names the default instance.
                string value = "MSSQLSERVER";

                // Determine if SQL Server is on the same machine and if so
                // what it's instance name is.
                SqlConnectionStringBuilder sqlConnBuilder = new SqlConnectionStringBuilder(connectionString);
                if (sqlConnBuilder.DataSource.Contains("\\")) // then this is an instance
                {
                    string instanceName = sqlConnBuilder.DataSource.Substring(sqlConnBuilder.DataSource.IndexOf('\\') + 1);
                    // For example, data source "HOST\SQLEXPRESS" gives instance "SQLEXPRESS" and
                    // service "MSSQL$SQLEXPRESS".
                    value = "MSSQL$" + instanceName;
                }

                Logging.Default.Verbose("Setting the Sql Service name to " + value);
                _sqlServerServiceName = value;
            }

            return _sqlServerServiceName;
        }
    }
}
