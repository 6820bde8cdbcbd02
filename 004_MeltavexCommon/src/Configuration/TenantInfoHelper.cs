/*
 * Maps tenant names to integer indexes, each stored as a DWORD value on a per-tenant subkey under
 * the key from TenantHelper.GetMeltavexKey. GetTenantInfo lists all tenants and, for an unknown
 * name, assigns the lowest free index and writes it, so the index stays the same on later calls.
 */
namespace Meltavex.Common.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Win32;

    // This class is designed for internal use only.
    internal class TenantInfoHelper
    {
        private const String IndexValueName = "Tenant Index";
        // The tenant registry key name is the tenant name, so we set that key to the index value.

        internal TenantInfo[] GetAllTenants()
        {
            String[] meltavexTenantKeys = TenantHelper.GetMeltavexKey().GetSubKeyNames();
            List<TenantInfo> allTenants = new List<TenantInfo>();

            foreach (String tenantName in meltavexTenantKeys)
            {
                RegistryKey key = TenantHelper.GetMeltavexKey().OpenSubKey(tenantName);
                // Subkeys without the index value are not tenants and are skipped. The int cast
                // expects the value to be stored as a DWORD, which is how GetTenantInfo writes it.
                if (key != null && key.GetValueNames().Contains(IndexValueName))
                {
                    allTenants.Add(new TenantInfo()
                    {
                        Index = (int)key.GetValue(IndexValueName),
                        Name = tenantName
                    });
                }
            }

            return allTenants.ToArray();
        }

        internal TenantInfo GetTenantInfo(String tenantName)
        {
            // Names match case-insensitively. A new name gets the next index, and its subkey is
            // opened for writing, or created, before the value is set.
            TenantInfo info = GetAllTenants().SingleOrDefault(t => t.Name.Equals(tenantName, StringComparison.InvariantCultureIgnoreCase));
            if (info == null)
            {
                info = new TenantInfo()
                {
                    Name = tenantName,
                    Index = GetNextTenantIndex()
                };

                RegistryKey key = GetTenantKey(tenantName);
                key.SetValue(IndexValueName, info.Index, RegistryValueKind.DWord);
            }

            return info;
        }

        /// <summary>
        /// Fills gaps first: indexes {0, 2} give 1, {1, 2} give 0, and {0, 1} give 2. Checking only
        /// 0 to count-1 is enough, because when none of those is missing they cover that range, and
        /// the maximum plus one is free.
        /// </summary>
        private Int32 GetNextTenantIndex()
        {
            TenantInfo[] allTenants = GetAllTenants();
            
            //start at the beginning
            if (!allTenants.Any())
            {
                return 0;
            }
            
            // use any that might be orphaned
            for (int i = 0; i < allTenants.Length; i++)
            {
                if (allTenants.Any(t => t.Index == i) == false)
                {
                    return i;
                }
            }

            //keep them incrementing so there are no port collisions
            return allTenants.Select(t => t.Index).Max() + 1;
        }

        /// <summary>
        /// Opens the tenant subkey for writing and creates it if it is absent.
        /// </summary>
        private static RegistryKey GetTenantKey(String tenantName)
        {
            RegistryKey parentKey = TenantHelper.GetMeltavexKey();

            RegistryKey myKey = parentKey.OpenSubKey(tenantName, true);
            if (myKey == null)
            {
                myKey = parentKey.CreateSubKey(tenantName);
            }

            return myKey;
        }

        /// <summary>
        /// The false argument makes a missing tenant key a no-op instead of an error.
        /// </summary>
        internal void RemoveTenant(String tenantName)
        {
            //do not remove sub keys.
            TenantHelper.GetMeltavexKey().DeleteSubKey(tenantName, false);
        }
    }

    /// <summary>
    /// Registry subkey name paired with the index value stored under it.
    /// </summary>
    class TenantInfo
    {
        public String Name;
        public Int32 Index;
    }
}
