using Microsoft.Win32;
using Meltavex.Common.Configuration;
using Meltavex.Common.Installation;

namespace Meltavex.SiteManagement
{
    /// <summary>
    /// this will set delayed start appropriately for specific Meltavex services
    /// </summary>
    class DelayStartServices
    {
        /// <summary>
        /// Run() trys to set delayed start for the installed services
        /// Services will not fail if something goes wrong in setting this
        /// </summary>
        public void Run()
        {
            var settings = new ApplicationSettings();
            // One-shot: once the flag is set, the registry is never touched again.
            if (settings.Machine.GetBool("Service Delaystart updated", false) == false)
            {
                try
                {
                    foreach (string serviceName in InstalledServices.GetInstalledServiceNames())
                    {
                        UpdateServiceStartOption(serviceName);
                    }
                }
                catch
                {
                }
                // Set even if the loop threw, so a failure is not retried on later runs.
                settings.Machine.SetBool("Service Delaystart updated", true);
            }
        }

        /// <summary>
        /// Writes DelayedAutostart = 1 (DWORD) under
        /// HKLM\System\CurrentControlSet\Services\&lt;name&gt;. This needs write access to that
        /// key.
        /// </summary>
        public static void UpdateServiceStartOption(string serviceName)
        {
            var keyLm = Registry.LocalMachine;
            var keySystem = keyLm.OpenSubKey("System");
            var keyCurrent = keySystem.OpenSubKey("CurrentControlSet");
            var keyServices = keyCurrent.OpenSubKey("Services");
            var keyService = keyServices.OpenSubKey(serviceName, true); // true indicates writeable access

            // Names with no service key are skipped silently.
            if (keyService != null)
            {
                keyService.SetValue("DelayedAutostart", 1, RegistryValueKind.DWord);
            }
        }
    }
}
