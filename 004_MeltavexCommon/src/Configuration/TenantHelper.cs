using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Meltavex.Common.Configuration
{
    // This class is responsible for determining the system tenant index and port number
    // generation for each service of each product in multi-tenant mode.
    public partial class TenantHelper
    {
        // This private static variable contains the calculated ports for each known
        // service for each known product.
        private static readonly Dictionary<string, int> servicePortMap = new Dictionary<string, int>();

        // This private static variable contains the locked-in defaults for port numbers for every
        // service of every product.  These numbers are used for single-tenant installations, and all users
        // upgrading will use these ports.
        private static readonly Dictionary<string, int> singleTenantPortMap = new Dictionary<string, int>();

        // This private static variable caches the infrastructure registry key.
        private static RegistryKey _infrastructureSubKey;

        // This private static variable caches the tenant-organized subkey of the infrastructure registry key.
        //  This does not exist on single-tenant installs.
        private static RegistryKey _tenantSubKey;

        // Changing this is strictly forbiden, as this may strand port numbers during an upgrade
        public static readonly int RangeSize = 50; // How many ports are reserved per tenant.

        // This private static function returns the root subkey, opened writable on multi-tenant installations
        private static RegistryKey GetInfrastructureSubKey()
        {
            // The cached key is opened once and reused for the life of the process, so a change to
            // IsMultiTenant after the first call does not reopen it with different access.
            if (_infrastructureSubKey == null)
            {
                if (Settings.IsMultiTenant)
                {
                    // Multi-tenant installs need write access because the tenant index, the port
                    // range start and the tenant subkeys are written under this key.
                    _infrastructureSubKey = Registry.LocalMachine.OpenSubKey("Software\\Meltavex", true);
                }
                else
                {
                    _infrastructureSubKey = Registry.LocalMachine.OpenSubKey("Software\\Meltavex", false);
                }
            }
            return _infrastructureSubKey;
        }

        static TenantHelper()
        {
            // These are offsets within a tenant's block of RangeSize ports, so each one must stay
            // below 50. Gaps such as 4, 6 and 7 are left unassigned, and two services must never
            // share an offset.
            servicePortMap[string.Format("{0}-{1}", "NovaPACS", "NovaPACS Remote Data Access")] = 0;
            servicePortMap[string.Format("{0}-{1}", "NovaPACS", "NovaPACS ClientSync")] = 1;
            servicePortMap[string.Format("{0}-{1}", "NovaPACS", "Meltavex Exchange Service")] = 2;
            servicePortMap[string.Format("{0}-{1}", "NovaPACS", "NovaPACS Replication Service")] = 3;
            servicePortMap[string.Format("{0}-{1}", "NovaPACS", "NovaPACS Image Processor")] = 5;
            servicePortMap[string.Format("{0}-{1}", "NovaPACS", "NovaPACS Router")] = 8;
            servicePortMap[string.Format("{0}-{1}", "NovaPACS", "NovaPACS Archive Backup")] = 9;
            servicePortMap[string.Format("{0}-{1}", "NovaRIS", "RISRemoteDataService")] = 14;
            servicePortMap[string.Format("{0}-{1}", "NovaRIS", "RISDicomService")] = 15;
            servicePortMap[string.Format("{0}-{1}", "NovaRIS", "HL7BrokerService")] = 16;
            servicePortMap[string.Format("{0}-{1}", "Object Store", "ObjectStoreService")] = 29;
            servicePortMap[string.Format("{0}-{1}", "Site Management", "Meltavex Site Management Server")] = 39;
            servicePortMap[string.Format("{0}-{1}", "Site Management", "Meltavex Installation Manager")] = 40;
            servicePortMap[string.Format("{0}-{1}", "Site Management", "DataReplicationService")] = 41;
            servicePortMap[string.Format("{0}-{1}", "Site Management", "TELBEVEX Proxy")] = 42;
            servicePortMap[string.Format("{0}-{1}", "Database", "Main")] = 44;
            servicePortMap[string.Format("{0}-{1}", "Database", "Local")] = 45;

            // Single-tenant ports are absolute and do not line up with the offsets above. Upgraded
            // installs rely on these exact values, so changing one moves a running service.
            singleTenantPortMap[string.Format("{0}-{1}", "NovaPACS", "NovaPACS Replication Service")] = 3992;
            
            singleTenantPortMap[string.Format("{0}-{1}", "NovaPACS", "Meltavex Exchange Service")] = 3994;
            singleTenantPortMap[string.Format("{0}-{1}", "NovaPACS", "NovaPACS Remote Data Access")] = 4000;
            singleTenantPortMap[string.Format("{0}-{1}", "NovaPACS", "NovaPACS ClientSync")] = 4001;
            
            singleTenantPortMap[string.Format("{0}-{1}", "NovaPACS", "NovaPACS Image Processor")] = 4005;
            singleTenantPortMap[string.Format("{0}-{1}", "NovaPACS", "NovaPACS Router")] = 4008;
            singleTenantPortMap[string.Format("{0}-{1}", "NovaPACS", "NovaPACS Archive Backup")] = 4009;
            
            singleTenantPortMap[string.Format("{0}-{1}", "NovaRIS", "RISDicomService")] = 1003;
            singleTenantPortMap[string.Format("{0}-{1}", "NovaRIS", "RISRemoteDataService")] = 5000;
            singleTenantPortMap[string.Format("{0}-{1}", "NovaRIS", "HL7BrokerService")] = 5005;
            
            singleTenantPortMap[string.Format("{0}-{1}", "Object Store", "ObjectStoreService")] = 3996;
            
            singleTenantPortMap[string.Format("{0}-{1}", "Site Management", "Meltavex Site Management Server")] = 3999;
            singleTenantPortMap[string.Format("{0}-{1}", "Site Management", "Meltavex Installation Manager")] = 3990;
            singleTenantPortMap[string.Format("{0}-{1}", "Site Management", "DataReplicationService")] = 3991;
            singleTenantPortMap[string.Format("{0}-{1}", "Site Management", "TELBEVEX Proxy")] = 3997;
            
            singleTenantPortMap[string.Format("{0}-{1}", "Database", "Main")] = 5432;
            singleTenantPortMap[string.Format("{0}-{1}", "Database", "Local")] = 5433;
        }

        // This private function returns the subkey which holds tenant-delineated settings
        // On single-tenant installations, there is no such subkey and null is returned
        // Also, this function will create the subkey if it is not present and return it
        //  if our access permissions allow it.
        private static RegistryKey GetTenantSubKey()
        {
            // The callers below cast the result without checking for null, so CurrentTenantIndex
            // must only be read on multi-tenant installs.
            if (!Settings.IsMultiTenant)
            {
                return null;
            }

            if (_tenantSubKey == null)
            {
                RegistryKey infraKey = GetInfrastructureSubKey();
                // Settings.Tenant is used directly as the subkey name. Creating the subkey here is
                // what makes it count as a tenant in GetCurrentTenantCount.
                _tenantSubKey = infraKey.OpenSubKey(Settings.Tenant, true);
                if (_tenantSubKey == null)
                {
                    _tenantSubKey = infraKey.CreateSubKey(Settings.Tenant);
                }
            }

            return _tenantSubKey;
        }

        // Returns the current tenant count.
        public static int GetCurrentTenantCount()
        {
            // This counts every subkey whose name is not a product name or "TELBEVEX". Any other
            // non-tenant subkey under this key would raise the count and shift later tenants'
            // indexes.
            var infrastructureSubKey = GetInfrastructureSubKey();
            string[] subKeys = infrastructureSubKey.GetSubKeyNames();
            var allProducts = new List<string>(ProductNames.All());

            // Yes, this is a little hard-coded, but it allows centralized removal of the TELBEVEX tenants
            // from the calculation.
            allProducts.Add("TELBEVEX");

            // The comparison with product names is ordinal and case-sensitive.
            int count = subKeys.Count(p => !allProducts.Contains(p));
            return count;
        }       

        // Returns the number of tenants on this machine; 0 on a single-tenant installation.
        public static int TenantCount
        {
            get { return Settings.IsMultiTenant ? GetCurrentTenantCount() : 0; }
        }

        public static int CurrentTenantIndex
        {
            get
            {
                RegistryKey tenantSubKey = GetTenantSubKey();
                // The index is computed once and then kept in the registry. Later tenants never
                // change an earlier tenant's stored index, which keeps its ports stable.
                object value = tenantSubKey.GetValue("Tenant Index");
                if (value == null)
                {
                    // The tenant's own subkey already exists at this point and is counted, so the
                    // first tenant gets index 1, not 0. With the default root of 21000, its ports
                    // therefore start at 21050.
                    int result = CalculateCurrentTenantIndex();
                    // Writing the index fails if the key could not be opened writable.
                    tenantSubKey.SetValue("Tenant Index", result, RegistryValueKind.DWord);
                    return result;
                }
                // This cast assumes the value was stored as a DWord.
                return (int) value;
            }
        }

        // This private static function determines a tenant's current index.
        // This is calculated by filtering the subkeys under the infrastructure registry key thusly:
        //   For every subkey that IS NOT the name of a recognized product
        //     Increment the count by 1
        //   Return the count
        private static int CalculateCurrentTenantIndex()
        {
            return GetCurrentTenantCount();
        }

        // This static function will return the port number associated with a given service or the default given by the
        // multi-tenant port mapping.
        public static int GetDefaultPortForService(string serviceName)
        {
            return GetDefaultPortForService(Settings.ProductName, serviceName);
        }

        // This static function will return the port number associated with a given product-service pair or the default given by the
        // multi-tenant port mapping.
        public static int GetDefaultPortForService(string productName, string serviceName)
        {
            // The key must be built with the same "product-service" format as the maps. An unknown
            // pair, or a product name that is not mapped, ends in the exception below.
            string key = string.Format("{0}-{1}", productName, serviceName);
            int port = -1;
            if (!(Settings.IsMultiTenant))
            {
                if (singleTenantPortMap.ContainsKey(key))
                {
                    port = singleTenantPortMap[key];
                }
            }
            else if (servicePortMap.ContainsKey(key))
            {
                int relativePort = servicePortMap[key];
                // Example: a root of 21000, tenant index 2 and "NovaRIS-RISDicomService" at offset
                // 15 give 21000 + 2*50 + 15 = 21115.
                port = MultiTenantRootPort + (CurrentTenantIndex * RangeSize) + relativePort;
            }

            if (port < 0)
            {
                // An unmapped service throws instead of falling back to a port, so callers must
                // list every service in the maps.
                throw new Exception("Service not found.");
            }

            return port;
        }

        public static int MultiTenantRootPort
        {
            get
            {
                RegistryKey infraRoot = GetInfrastructureSubKey();
                // The registry value name is spelled this way in existing installs and must match
                // it exactly, or the stored root is missed and rewritten.
                object value = infraRoot.GetValue("Mutli - Tenant Port Range Start");
                if (value == null)
                {
                    // When no root is stored, 21000 is written so that every later call and every
                    // tenant uses the same base.
                    int result = 21000;
                    infraRoot.SetValue("Mutli - Tenant Port Range Start", result, RegistryValueKind.DWord);
                    return result;
                }
                return (int) value;
            }
        }
    }
}
