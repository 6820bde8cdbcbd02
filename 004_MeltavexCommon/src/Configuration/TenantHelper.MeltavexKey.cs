namespace Meltavex.Common.Configuration
{
    using System;
    using Microsoft.Win32;

    // These two classes are what will be used to allow a tenant to create new services that need individual ports (for now).
    public partial class TenantHelper
    {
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
