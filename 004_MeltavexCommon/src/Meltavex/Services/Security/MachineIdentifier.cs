/*
 * Produces a machine identity from a Windows security identifier and converts account names to
 * binary SIDs. LocalMachineSid tries a SID string saved in the registry, then the SID of the
 * computer's Name$ account, then that of the plain computer name, and caches the first success in
 * a static field for the life of the process. CurrentMachineSid adds an @tenant suffix when a
 * tenant is set, and SaveMachineIdIfNotExist strips that suffix and writes the bare SID to the
 * registry value read first.
 */
using System;
using System.Security.Principal;
using System.Text;
using System.Runtime.InteropServices;
using System.DirectoryServices;
using Microsoft.Win32;
using Meltavex.Common.Configuration;

namespace Meltavex.Services.Security
{
    internal class MachineIdentifier
    {
        /// <summary>
        /// Returns the SID string, or the SID string followed by @ and Settings.Tenant when the
        /// tenant is not null, empty or whitespace, so tenant t1 gives SID@t1. Throws
        /// ApplicationException when no SID can be found.
        /// </summary>
        public static string CurrentMachineSid()
        {
            SecurityIdentifier sid = LocalMachineSid();
            
            if (string.IsNullOrWhiteSpace(Settings.Tenant))
            {
                return sid.Value;
            }
            else
            {
                return string.Format("{0}@{1}", sid.Value, Settings.Tenant);
            }
        }

        /// <summary>
        /// Returns the same cached SID as an object, without any tenant suffix.
        /// </summary>
        public static SecurityIdentifier CurrentMachineSID()
        {
            return LocalMachineSid();
        }        

        /// <summary>
        /// Filled by the first successful lookup; a failed lookup leaves it null, so each later
        /// call retries every source.
        /// </summary>
        private static SecurityIdentifier s_LocalMachineSID = null;

        /// <summary>
        /// Win32 LogonUser returns true on success and writes the new token handle into phToken;
        /// SetLastError lets Marshal.GetLastWin32Error read the failure code.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(String userName, String domainName, String password, LogonType logonType, LogonProvider logonProvider, ref IntPtr phToken);

        /// <summary>
        /// Values match the Win32 LOGON32_LOGON_* constants that LogonUser expects.
        /// </summary>
        public enum LogonType
        {
            LOGON32_LOGON_INTERACTIVE = 2,
            LOGON32_LOGON_NETWORK = 3,
            LOGON32_LOGON_BATCH = 4,
            LOGON32_LOGON_SERVICE = 5,
            LOGON32_LOGON_UNLOCK = 7,
            LOGON32_LOGON_NETWORK_CLEARTEXT = 8,
            LOGON32_LOGON_NEW_CREDENTIALS = 9
        }
        public enum LogonProvider
        {
            LOGON32_PROVIDER_DEFAULT = 0,
            LOGON32_PROVIDER_WINNT35 = 1,
            LOGON32_PROVIDER_WINNT40 = 2,
            LOGON32_PROVIDER_WINNT50 = 3
        }
        // Wrote this because [SecurityIdentifier(string)] must point to a domain account

        [DllImport("Advapi32.dll")]
        private static extern uint GetLengthSid(IntPtr pSID);

        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern int IsValidSid(IntPtr pSID);

        /// <summary>
        /// Win32 LookupAccountName returns nonzero on success. Called with no buffers it fails but
        /// writes the required SID size and domain-name length into cbSid and
        /// cbReferencedDomainName, which LocalMachineSid uses to size its buffers.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern int LookupAccountName(
            string lpSystemName,
            string lpAccountName,
            IntPtr Sid,
            ref int cbSid,
            System.Text.StringBuilder ReferencedDomainName,
            ref int cbReferencedDomainName,
            ref short peUse
        );

        /// <summary>
        /// Closes a Win32 handle such as a LogonUser token; returns nonzero on success.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int CloseHandle(IntPtr handle);
        

        /// <summary>
        /// Reads a binary SID from offset 0 and returns its S-1-... string form.
        /// </summary>
        public static string GetSIDStringFromBinary(byte[] sidBinary)
        {
            return new SecurityIdentifier(sidBinary, 0).Value;
        }

        public static byte[] GetSIDBinaryFromUserName(string name)
        {
            string domainName;
            string userName;

            int slashIndex = name.IndexOfAny(new[]{'\\','/'});
            if (slashIndex != -1)
            {
                domainName = name.Substring(0, slashIndex);
                userName = name.Substring(slashIndex + 1);
            }
            else
            {
                int atIndex = name.IndexOf('@');
                if (atIndex != -1)
                {
                    userName = name.Substring(0, atIndex);
                    domainName = name.Substring(atIndex + 1);
                }
                else
                {
                    domainName = Environment.MachineName;
                    userName = name;
                }
            }

            DirectoryEntry d = new DirectoryEntry(string.Format("WinNT://{0}/{1}", domainName, userName));


            return (byte[])d.Properties["objectSid"].Value;
        }

        private static SecurityIdentifier LocalMachineSid()
        {
            if (s_LocalMachineSID != null)
                return s_LocalMachineSID;

            int cbSid;
            int cchReferencedDomain;
            string machName;
            short peUse;
            IntPtr pSid;

            //Try Registry Location in the form of an S-X-YAD-Z format
            try
            {
                // HKLM\System\Meltavex\ID; a value stored there overrides the account-based SID.
                RegistryKey localMachineKey = Registry.LocalMachine.OpenSubKey("System");
                if (localMachineKey != null)
                {
                    RegistryKey meltavexKey = localMachineKey.OpenSubKey("Meltavex");
                    if (meltavexKey != null)
                    {
                        string savedSid = meltavexKey.GetValue("ID", string.Empty) as string;
                        if (!string.IsNullOrEmpty(savedSid))
                        {
                            // An ID that is not valid SID syntax makes this constructor throw, and
                            // the catch then falls through to the account lookups.
                            s_LocalMachineSID = new SecurityIdentifier(savedSid);
                            return s_LocalMachineSID; //SID is stored in registry.  Use this SID instead.
                        }
                    }
                }
            }
            catch (Exception)
            {
                //Restrictive account will not be able to read Local Machine registry and throw exception, 
                //proceed to fallback mechanism to generate sid.
            }


            //First way: query for the Computer$ username
            cbSid = 0;
            // The required domain-name length must come back below 256; a larger one skips this
            // method.
            cchReferencedDomain = 256;
            machName = Environment.MachineName + "$";
            peUse = 0;
            pSid = IntPtr.Zero;
            try
            {
                // Size query: with no buffers the call fails (returns 0) and reports the needed
                // SID bytes in cbSid and domain characters in cchReferencedDomain.
                int nLastError = LookupAccountName(null, machName, pSid, ref cbSid, null, ref cchReferencedDomain, ref peUse);
                if (nLastError == 0)
                {
                    int nErrorCode = Marshal.GetLastWin32Error();

                    if (cbSid > 0 && cchReferencedDomain < 256)
                    {
                        StringBuilder builder = new StringBuilder(cchReferencedDomain);
                        pSid = Marshal.AllocHGlobal(cbSid);

                        // This call fills the allocated SID buffer and the domain builder; nonzero
                        // means success.
                        nLastError = LookupAccountName(null, machName, pSid, ref cbSid, builder, ref cchReferencedDomain, ref peUse);
                        if (nLastError != 0)
                        {
                            // Copies the unmanaged SID into a managed array before freeing it, so
                            // the SecurityIdentifier does not depend on the freed memory.
                            byte[] SIDBinary = new byte[cbSid];
                            Marshal.Copy(pSid, SIDBinary, 0, cbSid);
                            Marshal.FreeHGlobal(pSid);

                            if (SIDBinary != null)
                            {
                                s_LocalMachineSID = new SecurityIdentifier(SIDBinary, 0);
                                return s_LocalMachineSID;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                //Restrictive account will not have permissions to query for Computer$ account and throw exception, try next method.
            }


            //Second way: query for the Computer username
            machName = Environment.MachineName;
            try
            {
                // Repeats the lookup for the plain computer name, starting from the sizes and
                // pointer left by the first attempt.
                int nLastError = LookupAccountName(null, machName, pSid, ref cbSid, null, ref cchReferencedDomain, ref peUse);
                if (nLastError == 0)
                {
                    int nErrorCode = Marshal.GetLastWin32Error();

                    if (cbSid > 0 && cchReferencedDomain < 256)
                    {
                        StringBuilder builder = new StringBuilder(cchReferencedDomain);
                        pSid = Marshal.AllocHGlobal(cbSid);

                        nLastError = LookupAccountName(null, machName, pSid, ref cbSid, builder, ref cchReferencedDomain, ref peUse);
                        if (nLastError != 0)
                        {
                            byte[] SIDBinary = new byte[cbSid];
                            Marshal.Copy(pSid, SIDBinary, 0, cbSid);
                            Marshal.FreeHGlobal(pSid);

                            if (SIDBinary != null)
                            {
                                s_LocalMachineSID = new SecurityIdentifier(SIDBinary, 0);
                                return s_LocalMachineSID;
                            }
                        }
                    }
                }
                
            }
            catch (Exception)
            {
            }

            // Reached only when the registry, Name$ and plain-name lookups all fail to return a
            // SID.
            throw new ApplicationException("Unable to determine unique machine identifier.");
        }

        /// <summary>
        /// Writes the part of id before the first @ to the ID value under HKLM\System\Meltavex,
        /// creating the Meltavex key if needed; any existing value is overwritten. For example,
        /// abc@t1 is saved as abc, but an @ at position 0 is not stripped. A null or empty id
        /// writes nothing, and any write failure is ignored.
        /// </summary>
        public static void SaveMachineIdIfNotExist(string id)
        {
            if (string.IsNullOrEmpty(id))
                return;

            int index = id.IndexOf('@');
            if (index > 0)
                id = id.Substring(0, index);
            try
            {
                RegistryKey localMachineKey = Registry.LocalMachine.OpenSubKey("System", true);
                RegistryKey meltavexKey = localMachineKey.OpenSubKey("Meltavex", true);
                if (meltavexKey == null)
                {
                    meltavexKey = localMachineKey.CreateSubKey("Meltavex");
                }
                meltavexKey.SetValue("ID", id, RegistryValueKind.String);
            }
            catch (Exception)
            {
            }
        }
    }
}
