/*
 * Wraps a few advapi32 and kernel32 calls, and uses them with the WinNT directory provider and the
 * registry to obtain security identifiers. GetSecurityID resolves an account's SID from a login
 * string. GetLocalMachineSecurityIdentifier finds one SID for this machine: it tries a registry
 * value first and two account-name lookups after, then caches the result for the process.
 * CommitLocalSID writes the registry value that the first step reads, and GetLocalMachineSID
 * appends the configured tenant to the SID's string.
 */
using System;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.DirectoryServices;
using Microsoft.Win32;

using Meltavex.Common.Configuration;

namespace Meltavex.Security
{
    /// <summary>
    /// This class represents the Native Windows Win32 API function exposed by AdvApi32.dll. 
    /// </summary>
    internal class Win32
    {
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        #region external use of AdvApi32.dll

        private const string Advapi32 = "Advapi32.dll";
        private const string Kernel32 = "kernel32.dll";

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

        /// <summary>
        /// Uses the native Windows LogonUser API to authenticate a user
        /// </summary>
        /// <param name="username">The login of the user to test</param>
        /// <param name="domain">The user's domain name</param>
        /// <param name="password">The user's password</param>
        /// <param name="logonType">The type of login to perform</param>
        /// <param name="logonProvider">The type of login provider to use when calling the Win32 logon module</param>
        /// <param name="token">The returned Windows token</param>
        [DllImport(Advapi32, SetLastError = true)]
        public static extern bool LogonUser(String username, String domain, String password, LogonType logonType, LogonProvider logonProvider, ref IntPtr token);

        [DllImport(Advapi32)]
        private static extern uint GetLengthSid(IntPtr pSid);

        [DllImport(Advapi32, SetLastError = true)]
        private static extern int IsValidSid(IntPtr pSid);

        /// <summary>
        /// Returns nonzero on success. The first call passes a null buffer and zero size; it fails
        /// but writes the needed SID byte count and domain-name length into the ref arguments,
        /// which the second call then uses.
        /// </summary>
        [DllImport(Advapi32, SetLastError = true)]
        public static extern int LookupAccountName(String ServerName, String AccountName, IntPtr Sid, ref Int32 SidSize, System.Text.StringBuilder DomainName, ref Int32 DomainNameSize, ref Int16 SidUse);

        [DllImport(Kernel32, SetLastError = true)]
        public static extern int CloseHandle(IntPtr handle);

        #endregion

        /// <summary>
        /// Converts binary SID bytes, read from offset 0, to the usual "S-1-..." string form.
        /// </summary>
        public static string GetSidAsString(byte[] sid)
        {
            return new SecurityIdentifier(sid, 0).Value;
        }

        public static byte[] GetSecurityID(string login)
        {
            string serverName, userName;

            int pos = login.IndexOfAny(new char[] { '\\', '/' });
            if (pos != -1)
            {
                serverName = login.Substring(0, pos);
                userName = login.Substring(pos + 1);
            }
            else
            {
                pos = login.IndexOf('@');
                if (pos != -1)
                {
                    userName = login.Substring(0, pos);
                    serverName = login.Substring(pos + 1);
                }
                else
                {
                    serverName = Environment.MachineName;
                    userName = login;
                }
            }

            DirectoryEntry usr = new DirectoryEntry("WinNT://" + serverName + "/" + userName);

            return (byte[])usr.Properties["objectSid"].Value;
        }

        /// <summary>
        /// Returns the machine SID string, followed by "@" and Settings.Tenant when a tenant is
        /// set, as in "S-1-5-21-...@tenantA". CommitLocalSID strips that suffix again before
        /// storing.
        /// </summary>
        public static string GetLocalMachineSID()
        {
            string sddl = GetLocalMachineSecurityIdentifier().Value;
            if (string.IsNullOrWhiteSpace(Settings.Tenant))
            {
                return sddl;
            }
            else
            {
                return string.Format("{0}@{1}", sddl, Settings.Tenant);
            }
        }


        /// <summary>
        /// Holds the machine SID for the life of the process once any source supplies it. Nothing
        /// here resets it, so a later CommitLocalSID does not change the value returned.
        /// </summary>
        private static SecurityIdentifier _localMachineSecurityID;

        public static SecurityIdentifier GetLsaSecurityIdentifier()
        {
            return GetLocalMachineSecurityIdentifier();
        }

        /// <summary>
        /// Tries three sources in order and returns the first that works. These are the ID string
        /// under HKLM\System\Meltavex, then the account named after the machine with a trailing
        /// "$", then the account named after the machine alone. Exceptions in each step are
        /// swallowed so the next source is tried, and ApplicationException is thrown only when all
        /// three fail.
        /// </summary>
        private static SecurityIdentifier GetLocalMachineSecurityIdentifier()
        {
            if (_localMachineSecurityID != null)
            {
                return _localMachineSecurityID;
            }

            int cbSid;
            int cchDomainName;
            string ComputerName;
            Int16 siUse;
            IntPtr sidContext;
            byte[] sidBytes;

            try
            {
                RegistryKey sysKey = Registry.LocalMachine.OpenSubKey("System", false);
                if (sysKey != null)
                {
                    RegistryKey key = sysKey.OpenSubKey("Meltavex");
                    if (key != null)
                    {
                        // A missing or empty value falls through to the lookups; a malformed one
                        // makes the SecurityIdentifier constructor throw inside the try, and that
                        // also falls through.
                        string id = key.GetValue("ID", string.Empty) as string;
                        if (!string.IsNullOrEmpty(id))
                        {
                            _localMachineSecurityID = new SecurityIdentifier(id);

                            return _localMachineSecurityID;
                        }
                    }
                }
            }
            catch (Exception) { }

            cbSid = 0;
            cchDomainName = 256;
            // A trailing "$" appended to the computer name is the name under which Windows keeps
            // machine accounts.
            ComputerName = Environment.MachineName + "$";
            siUse = 0;
            sidContext = System.IntPtr.Zero;

            try
            {
                int result = LookupAccountName(null, ComputerName, sidContext, ref cbSid, null, ref cchDomainName, ref siUse);

                if (result == 0)
                {
                    Marshal.GetLastWin32Error();
                    // Goes on only when the first call reported a SID size and a domain-name
                    // length under the starting capacity of 256; otherwise the next source is
                    // tried.
                    if (cbSid > 0 && cchDomainName < 256)
                    {
                        System.Text.StringBuilder DomainName = new System.Text.StringBuilder(cchDomainName);

                        sidContext = Marshal.AllocHGlobal(cbSid);

                        result = LookupAccountName(null,
                                                   ComputerName,
                                                   sidContext,
                                                   ref cbSid,
                                                   DomainName,
                                                   ref cchDomainName,
                                                   ref siUse);

                        if (result != 0)
                        {
                            // Get it into managed memory
                            sidBytes = new byte[cbSid];
                            // The SID is copied into managed bytes before the unmanaged buffer is
                            // freed, so the SecurityIdentifier is built from memory that stays
                            // valid.
                            Marshal.Copy(sidContext, sidBytes, 0, cbSid);

                            Marshal.FreeHGlobal(sidContext);

                            if (sidBytes != null)
                            {
                                _localMachineSecurityID = new SecurityIdentifier(sidBytes, 0);

                                return _localMachineSecurityID;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            // Fallback lookup with the plain machine name, using the same size-query-then-fill
            // pattern as the attempt above.
            ComputerName = Environment.MachineName;

            try
            {
                int result = LookupAccountName(null, ComputerName, sidContext, ref cbSid, null, ref cchDomainName, ref siUse);

                if (result == 0)
                {
                    Marshal.GetLastWin32Error();
                    if (cbSid > 0 && cchDomainName < 256)
                    {
                        System.Text.StringBuilder DomainName = new System.Text.StringBuilder(cchDomainName);

                        sidContext = Marshal.AllocHGlobal(cbSid);

                        result = LookupAccountName(null,
                                                   ComputerName,
                                                   sidContext,
                                                   ref cbSid,
                                                   DomainName,
                                                   ref cchDomainName,
                                                   ref siUse);

                        if (result != 0)
                        {
                            // Get it into managed memory
                            sidBytes = new byte[cbSid];
                            Marshal.Copy(sidContext, sidBytes, 0, cbSid);

                            Marshal.FreeHGlobal(sidContext);

                            if (sidBytes != null)
                            {
                                _localMachineSecurityID = new SecurityIdentifier(sidBytes, 0);

                                return _localMachineSecurityID;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            throw new ApplicationException("Unable to determine unique machine identifier.");
        }

        /// <summary>
        /// Stores the security identifier for the local instance in the registry.
        /// </summary>
        /// <param name="sddl">The identifier, optionally followed by '@' and a tenant.</param>
        public static void CommitLocalSID(string sddl)
        {
            if (string.IsNullOrEmpty(sddl)) return;

            // An "@tenant" suffix like the one GetLocalMachineSID adds is cut off so only the SID
            // is stored. Because atPos must be positive, a '@' in the first position is kept.
            int atPos = sddl.IndexOf('@');
            if (atPos > 0)
            {
                sddl = sddl.Substring(0, atPos);
            }

            // Opens HKLM\System for writing, creates the Meltavex subkey if needed, and stores ID
            // as a string in the form GetLocalMachineSecurityIdentifier reads back. Any failure,
            // such as lacking permission to write the key, is swallowed silently.
            try
            {
                RegistryKey sysKey = Registry.LocalMachine.OpenSubKey("System", true);
                RegistryKey key = sysKey.OpenSubKey("Meltavex", true);
                if (key == null)
                {
                    key = sysKey.CreateSubKey("Meltavex");
                }
                key.SetValue("ID", sddl, RegistryValueKind.String);
            }
            catch (Exception) { }
        }
    }
}
