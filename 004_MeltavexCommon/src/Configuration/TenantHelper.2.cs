namespace Meltavex.Common.Configuration
{
    using System;
    using Microsoft.Win32;

    // These two classes are what will be used to allow a tenant to create new services that need individual ports (for now).
    internal class TenantHelper
    {
        /// <summary>
        /// GetTenantInfo writes a registry index for an unknown tenant, and it runs before the
        /// isolated check, so both modes have that side effect.
        /// </summary>
        public static int GetDefaultPortForService(String tenantName, String serviceName)
        {
            int manualTenantIndex = new TenantInfoHelper().GetTenantInfo(tenantName).Index;
            Int32 portRangeBase = ServicePortTool.Get_PortRange_Base_FromRegistry();
            if (ProductSettings.Current.IsIsolated)
            {
                return GetDefaultPortForServiceInIsolatedMode(serviceName);
            }

            try
            {
                // Only a FormatException is wrapped with the service name; other exceptions pass
                // through unchanged.
                return ServiceResolver.GetServicePort(serviceName).PortNumber;
            }
            catch (System.FormatException formatException)
            {
                throw new System.Exception(string.Format("Unable to determine the number of the {0}", serviceName), formatException);
            }
        }

        internal static int GetDefaultPortForServiceInIsolatedMode(String serviceName)
        {
            if (serviceName == null)
            {
                throw new System.ArgumentNullException("serviceName");
            }

            return ServiceResolver.GetServicePort(serviceName).PortNumber;
        }

        /// <summary>
        /// Tries writable HKLM\Software\Meltavex, then HKCU, and finally creates the key under
        /// HKCU. A key that exists but can't be opened for writing throws instead of falling
        /// through. Each call returns a new handle.
        /// </summary>
        public static RegistryKey GetMeltavexKey()
        {
            RegistryKey meltavexKey;

            meltavexKey = Registry.LocalMachine.OpenSubKey("Software\\Meltavex", true);
            if ((object)meltavexKey == null)
            {
                meltavexKey = Registry.CurrentUser.OpenSubKey("Software\\Meltavex", true);
            }
            if ((object)meltavexKey == null)
            {
                // not sure if it is wise to create a key in the current user space if we can't find a Meltavex key defined.
                // For one, it says to me we are running on a bum machine.
                // For two, it causes problems for the admin with limited rights user applets that run in the users space only.
                meltavexKey = Registry.CurrentUser.CreateSubKey("Software\\Meltavex");
            }

            return meltavexKey;
        }
    }
}
