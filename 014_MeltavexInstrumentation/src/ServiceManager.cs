/*
 * Queries and controls Windows services through the WMI root\cimv2 Win32_Service class and the
 * registry. GetServices matches names containing a hint, while GetServiceManagementObject and
 * GetService match one name exactly. StartService and StopService repeat the WMI method and
 * re-read State once a second until the wanted state appears or the deadline passes. A path is
 * turned into a service name through the ImagePath registry values; IsServiceRunningAsLSA feeds
 * that name to GetServiceManagementObject and then to the StartName check. Every call opens its
 * own WMI connection or registry key, so no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Principal;
using Microsoft.Win32;

namespace Meltavex.Instrumentation
{
    /// <summary>
    /// Provides a mechanism for checking services
    /// </summary>
    /// <seealso cref="IServiceManager"/>
    public class ServiceManager : MarshalByRefObject, IServiceManager
    {
        private const string _ServicePropertyUserName = "StartName";
        /// <summary>
        /// StartName is selected only so GetServiceRunAsAccount can read it from objects returned
        /// by GetServiceManagementObject; Service values do not keep it.
        /// </summary>
        private const string _ServiceColumnsToSelect = "Name, State, Status, StartMode, PathName, StartName";

        #region IServiceManager Members

        public Service[] GetServices()
        {
            // Uses the configured product name as the hint, so only services whose names contain
            // it are listed.
            return GetServices(Common.Configuration.Settings.ProductName);
        }

        public Service[] GetServices(string hint)
        {
            var serviceList = new List<Service>();

            var windowsMgtScope = new ManagementScope(@"\\.\root\cimv2");
            windowsMgtScope.Connect();

            const string query = "Win32_Service";
            // The hint is wrapped in % wildcards, so hint "Agent" matches any name containing
            // Agent; a null hint escapes to null, formats as empty text and gives LIKE '%%', which
            // matches every service.
            string whereClause = string.Format("(Name LIKE '%{0}%')", EscapeWqlString(hint));

            ObjectQuery serviceQuery = new SelectQuery(query, whereClause,
                new[] { _ServiceColumnsToSelect });

            using (var searcher =
                new ManagementObjectSearcher(windowsMgtScope, serviceQuery))
            {
                foreach (ManagementObject instance in searcher.Get())
                {
                    serviceList.Add(new Service(
                        instance["Name"].ToString(),
                        instance["State"].ToString(),
                        instance["Status"].ToString(),
                        instance["StartMode"].ToString(),
                        instance["PathName"].ToString()));
                }
            }
            // An empty array, not null, comes back when nothing matches.
            return serviceList.ToArray();
        }


        /// <summary>
        /// Throws ApplicationException from GetServiceManagementObject when no service has this
        /// name.
        /// </summary>
        public Service GetService(string name)
        {
            ManagementObject service = GetServiceManagementObject(name);

            return new Service(
                service["Name"].ToString(),
                service["State"].ToString(),
                service["Status"].ToString(),
                service["StartMode"].ToString(),
                service["PathName"].ToString());
        }

        public ManagementObject GetServiceManagementObject(string name)
        {
            var windowsMgtScope = new ManagementScope(@"\\.\root\cimv2");
            windowsMgtScope.Connect();

            const string query = "Win32_Service";
            // Unlike GetServices, no % wildcards surround the name, so the pattern has to match
            // the whole service name.
            string whereClause = string.Format("(Name LIKE '{0}')", EscapeWqlString(name));

            ObjectQuery serviceQuery = new SelectQuery(query, whereClause,
                new[] { _ServiceColumnsToSelect });

            using (var searcher =
                new ManagementObjectSearcher(windowsMgtScope, serviceQuery))
            {
                // The first row is returned at once; with no rows the loop falls through to the
                // exception, so this method does not return null.
                foreach (ManagementObject instance in searcher.Get())
                    return instance;
            }
            throw new ApplicationException(string.Format("Service '{0}' not found.", name));
        }

        /// <summary>
        /// Starts the service. This will block until the service is fully 
        /// started.
        /// </summary>
        /// <param name="name">The service.</param>
        /// <returns>Str</returns>
        public string StartService(string name)
        {
            // Zero seconds means a single attempt: one start request, one State read, and, if the
            // service is not yet Running, one second of sleep before that state is returned.
            return StartService(name, 0);
        }

        /// <summary>
        /// Starts the service. This will block this method for the specified
        /// <paramref name="secondsToWait"/> or until the service is fully started
        /// (whichever comes first).
        /// </summary>
        /// <param name="name">The service.</param>
        /// <param name="secondsToWait">Seconds to wait.</param>
        /// <returns>Str</returns>
        public string StartService(string name, int secondsToWait)
        {
            var servicePath = new ManagementPath();
            servicePath.NamespacePath = @"\\.\root\cimv2";
            // Binds directly to the Win32_Service instance keyed by name instead of running a
            // query, and a new object is created on each pass so State is read fresh.
            servicePath.RelativePath = String.Format("Win32_Service.Name=\"{0}\"", name);
            string serviceState;
            DateTime waitUntil = DateTime.Now + TimeSpan.FromSeconds(secondsToWait);
            // The start request is re-sent on every pass and its result is not read; only State
            // decides. With secondsToWait 3, passes run about one second apart until a sleep ends
            // at or past the deadline, and the last State read, such as "Start Pending", is
            // returned.
            do
            {
                using (var service = new ManagementObject(servicePath))
                {
                    service.InvokeMethod("StartService", null, null);

                    serviceState = service.GetPropertyValue("State").ToString();
                    if (serviceState == "Running")
                        return serviceState;
                }
                // This seems necessary so the StartService command takes
                // effect.
                System.Threading.Thread.Sleep(1000);
            } while (DateTime.Now < waitUntil);
            return serviceState;
        }

        /// <summary>
        /// Stops the service. This will block until the service is fully
        /// stopped.
        /// </summary>
        /// <param name="name">The service.</param>
        /// <returns>Str representing the service's stopped status</returns>
        /// <seealso cref="StopService(string,int)"/>
        public string StopService(string name)
        {
            // Like StartService(name), this makes one stop attempt and returns whatever State
            // follows it.
            return StopService(name, 0);
        }

        /// <summary>
        /// Stops the service. This will block this method for the specified
        /// <paramref name="secondsToWait"/> or until the service is fully 
        /// stopped (whichever comes first).
        /// </summary>
        /// <param name="name">The service.</param>
        /// <param name="secondsToWait">Seconds to wait.</param>
        /// <returns>Str representing the service's stopped status</returns>
        public string StopService(string name, int secondsToWait)
        {
            var servicePath = new ManagementPath();
            servicePath.NamespacePath = @"\\.\root\cimv2";
            servicePath.RelativePath = String.Format("Win32_Service.Name=\"{0}\"", name);
            string serviceState;
            DateTime waitUntil = DateTime.Now + TimeSpan.FromSeconds(secondsToWait);
            // Mirrors the StartService loop, waiting for "Stopped" instead of "Running".
            do
            {
                using (var service = new ManagementObject(servicePath))
                {
                    service.InvokeMethod("StopService", null, null);

                    serviceState = service.GetPropertyValue("State").ToString();
                    if (serviceState == "Stopped")
                        return serviceState;
                }
                // This seems necessary so the StopService command takes
                // effect.
                System.Threading.Thread.Sleep(1000);
            } while (DateTime.Now < waitUntil);
            return serviceState;
        }

        public string GetServiceState(string name)
        {
            ManagementPath servicePath = new ManagementPath();
            servicePath.NamespacePath = @"\\.\root\cimv2";
            servicePath.RelativePath = String.Format("Win32_Service.Name=\"{0}\"", name);
            using (var service = new ManagementObject(servicePath))
            {
                // Reads State once, with no start or stop request and no waiting.
                return service.GetPropertyValue("State").ToString();
            }
        }

        /// <summary>
        /// Gets the name of the service given it's registered service path.
        /// </summary>
        /// <param name="registeredServicePath">The registered service path.</param>
        /// <returns>the service name</returns>
        public string GetServiceNameFromPath(string registeredServicePath)
        {
            // Walks HKLM\System\CurrentControlSet\Services, where each subkey name is a service
            // name.
            RegistryKey allServices = Registry.LocalMachine.OpenSubKey("System")
                .OpenSubKey("CurrentControlSet")
                .OpenSubKey("Services");
            if (allServices == null)
                throw new Exception("The services registry key could not be found.");

            foreach (string serviceKeyName in allServices.GetSubKeyNames())
            {
                RegistryKey serviceKey = allServices.OpenSubKey(serviceKeyName);
                // ImagePath values that are not strings, such as multi-string data, are skipped.
                if (serviceKey.GetValue("ImagePath", string.Empty) is string)
                {
                    string imagePath = (string)serviceKey.GetValue("ImagePath", string.Empty);
                    // Quotes are removed before comparing, so a quoted C:\Svc\run.exe compares as
                    // C:\Svc\run.exe; any arguments after the executable remain in the text.
                    imagePath = imagePath.Replace('"'.ToString(), string.Empty);
                    // Comparison ignores case and accepts a suffix match, so the argument run.exe
                    // or Svc\run.exe finds that entry; the first subkey in enumeration order that
                    // matches wins.
                    if (imagePath.Equals(registeredServicePath, StringComparison.InvariantCultureIgnoreCase)
                        || imagePath.EndsWith(registeredServicePath, StringComparison.InvariantCultureIgnoreCase))
                        return serviceKeyName;
                }
            }

            // The Data entries carry the searched path and a hint for whoever reads the log.
            throw new Exception("No name could be found for the service.")
            {
                Data = 
                {
                    { "File", registeredServicePath },
                    { "Possible Solution", "The most likely cause for this error is that this service is running from an invalid location." }
                }
            };
        }

        public string GetServiceRunAsAccount(ManagementObject serviceObj)
        {
            // Throws for a null object or an empty StartName rather than returning empty text; the
            // object must include StartName, as those from GetServiceManagementObject do.
            if (serviceObj == null ||
                string.IsNullOrEmpty((string)serviceObj.Properties[_ServicePropertyUserName].Value))
                throw new Exception("Could not determine the current service user.");

            return (string)serviceObj.Properties[_ServicePropertyUserName].Value;
        }

        public bool IsServiceRunningAsLSA(string servicePath)
        {
            // Each step throws on failure: no registry match, no WMI service, or no StartName.
            ManagementObject serviceImCareingAbout =
                GetServiceManagementObject(GetServiceNameFromPath(servicePath));
            return serviceImCareingAbout == null ||
                IsLocalSystemAccount(GetServiceRunAsAccount(serviceImCareingAbout));
        }

        public bool IsThisServiceRunningAsLSA()
        {
            // Compares the identity of the current process with the well-known LocalSystem SID,
            // without consulting WMI or the registry.
            return WindowsIdentity.GetCurrent().User.Value.Equals(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Value);
        }

        public bool IsLocalSystemAccount(ManagementObject service)
        {
            return IsLocalSystemAccount(GetServiceRunAsAccount(service));
        }

        public bool IsLocalSystemAccount(string accountName)
        {
            // Exact, case-sensitive comparison: "LocalSystem" gives true, while "localsystem" or
            // any other account name gives false.
            return "LocalSystem".Equals(accountName);
        }
        #endregion

        private static string EscapeWqlString(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again: a'b\c becomes a\'b\\c. Null passes through unchanged.
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
