using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using Meltavex.Common.Support;
using System.Management;
using System.Security.AccessControl;
using System.DirectoryServices;

namespace Meltavex.Security
{
    /// <summary>
    /// Calls to the native Win32+ API.
    /// </summary>
    internal class Win32
    {
        #region Constants
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        private const string Advapi32 = "Advapi32.dll";
        private const string Kernel32 = "kernel32.dll";
        #endregion

        #region Nested Types

        // ---------------------------------------------------------------------
        /// <summary>
        /// The type of logon operation to perform.
        /// </summary>
        public enum LogonType
        {
            /// <summary>
            /// This logon type is intended for users who will be interactively using the machine.
            /// This logon type allows the user to unlock a locked workstation.
            /// </summary>
            LOGON32_LOGON_INTERACTIVE = 2,

            /// <summary>
            /// This logon type is intended for higher performance servers to authenticate plaintext passwords.
            /// The LogonUser function does not cache credentials for this logon type.
            /// </summary>
            LOGON32_LOGON_NETWORK = 3,

            /// <summary>
            /// Indicates a batch logon
            /// </summary>
            LOGON32_LOGON_BATCH = 4,

            /// <summary>
            /// Indicates a service-type logon
            /// </summary>
            LOGON32_LOGON_SERVICE = 5,

            /// <summary>
            /// This logon type is intended for GINA DLLs logging on users who will be interactively using the machine.
            /// This logon type allows a unique logon for the locked state.
            /// </summary>
            LOGON32_LOGON_UNLOCK = 7,

            /// <summary>
            /// This logon type preserves the name and password in the authentication package,
            /// which allows the server to make connections to other network servers while impersonating the client.
            /// A server can accept plaintext credentials from a client, call LogonUser, verify that the user can access
            /// the system across the network, and still
            /// communicate with other servers.
            /// </summary>
            LOGON32_LOGON_NETWORK_CLEARTEXT = 8,

            /// <summary>
            /// This logon type allows the caller to clone its current token and specify new credentials for outbound
            /// connections.
            /// The new logon session has the same local identifier but uses different credentials for other network
            /// connections.
            /// This logon type is supported only by the LOGON32_PROVIDER_WINNT50 logon provider.
            /// This value is similar to LOGON32_LOGON_INTERACTIVE except that the new credentials are used only for
            /// outbound network connections.
            /// </summary>
            LOGON32_LOGON_NEW_CREDENTIALS = 9
        }
        // ---------------------------------------------------------------------

        // ---------------------------------------------------------------------
        /// <summary>
        /// Specifies which logon provider to use.
        /// </summary>
        public enum LogonProvider
        {
            /// <summary>
            /// Use the standard logon provider for the system.
            /// The default security provider is negotiate, unless you pass  NULL for the domain name and the user name
            /// is not in UPN format.
            /// In this case, the default provider is NTLM.
            /// </summary>
            LOGON32_PROVIDER_DEFAULT = 0,

            /// <summary>
            /// Use the Windows NT 3.5 logon provider.
            /// </summary>
            LOGON32_PROVIDER_WINNT35 = 1,

            /// <summary>
            /// Use the Windows NT 4.0 logon provider.
            /// </summary>
            LOGON32_PROVIDER_WINNT40 = 2,

            /// <summary>
            /// Use the Windows 2000 logon provider.
            /// </summary>
            LOGON32_PROVIDER_WINNT50 = 3
        }
        // ---------------------------------------------------------------------
        #endregion

        private static SecurityIdentifier _localMachineSecurityID;

        #region PInvoke

        // ---------------------------------------------------------------------
        /// <summary>
        /// Obtains a user token (see CreateProcessAsUser and ImpersonateLoggedOnUser).
        /// </summary>
        /// <param name="username">The user name to logon with.</param>
        /// <param name="domain">The name of the logon domain.</param>
        /// <param name="password">The password of the account.</param>
        /// <param name="logonType">Specifies the type of logon operation.</param>
        /// <param name="logonProvider">Specifies which logon provider to use.</param>
        /// <param name="token">Receives a pointer to a handle to the account token.</param>
        [DllImport(Advapi32, SetLastError = true)]
        public static extern bool LogonUser(
            string username,
            string domain,
            string password,
            LogonType logonType,
            LogonProvider logonProvider,
            ref IntPtr token
            );
        // ---------------------------------------------------------------------

        // ---------------------------------------------------------------------
            /// <summary>
            /// Computes the length of a security identifier.
            /// </summary>
            /// <param name="pSid">A pointer to the SID structure for which length is returned.</param>
            /// <returns>
            /// If the function succeeds, the return value is the length, in bytes, of a valid SID structure.
            /// If the function fails, the return value is undefined.
            /// </returns>
        [DllImport(Advapi32)]
        private static extern uint GetLengthSid(IntPtr pSid);
        // ---------------------------------------------------------------------

        // ---------------------------------------------------------------------
        /// <summary>
        /// The IsValidSid function validates the structure of a security identifier (SID).
        /// </summary>
        /// <param name="pSid">A pointer to the SID structure to validate.</param>
        /// <returns>
        /// If the SID structure is valid, the return value is nonzero.
        /// If the SID structure is not valid, the return value is zero.
        /// </returns>
        [DllImport(Advapi32, SetLastError = true)]
        private static extern int IsValidSid(IntPtr pSid);
        // ---------------------------------------------------------------------

        // ---------------------------------------------------------------------
        /// <summary>
        /// Accepts the name of a system and an account as input and returns the security identifier (SID)
        /// for the account,and the name of the domain on which the account was found.
        /// </summary>
        /// <param name="ServerName">The name of the system on which the account name lookup is to occur.</param>
        /// <param name="AccountName">The account name for which the SID is to be retrieved.</param>
        /// <param name="Sid">
        /// A pointer to a buffer that
        /// receives the SID structure that corresponds to the account name pointed to by the AccountName parameter.
        /// </param>
        /// <param name="SidSize">
        /// A pointer to a variable that
        /// specifies the size, in bytes, of the buffer pointed to by the Sid parameter.
        /// If the function fails with ERROR_INSUFFICIENT_BUFFER,
        /// this parameter receives the required buffer size.
        /// </param>
        /// <param name="DomainName">
        /// A pointer to a buffer that
        /// receives the name of the domain where the account name was found.
        /// </param>
        /// <param name="DomainNameSize">
        /// A pointer to a variable that
        /// specifies the size, in bytes, of the buffer pointed to by the ReferencedDomainName parameter.
        /// If the function fails with ERROR_INSUFFICIENT_BUFFER,
        /// this parameter receives the required buffer size.
        /// </param>
        /// <param name="SidUse">
        /// A pointer to a SID_NAME_USE
        /// enumeration value that indicates the type of the account.
        /// </param>
        /// <returns>
        /// If the function succeeds, the return value is nonzero.
        /// </returns>
        [DllImport(Advapi32, SetLastError = true)]
        public static extern int LookupAccountName(
            string ServerName,
            string AccountName,
            IntPtr Sid,
            ref int SidSize,
            StringBuilder DomainName,
            ref int DomainNameSize,
            ref Int16 SidUse
            );
        // ---------------------------------------------------------------------

        // ---------------------------------------------------------------------
        /// <summary>
        /// Closes an open object handle.
        /// </summary>
        /// <param name="handle">
        /// A valid handle to an open object.
        /// </param>
        /// <returns>
        /// If the function succeeds, the return value is nonzero.
        /// If the function fails, the return value is zero.
        /// </returns>
        [DllImport(Kernel32, SetLastError = true)]
        public static extern int CloseHandle(IntPtr handle);
        // ---------------------------------------------------------------------

        #endregion

        public static string GetSidAsString(byte[] sid)
        {
            var id = new SecurityIdentifier(sid, 0);
            return id.Value;
        }

        public static byte[] GetSecurityID(string login)
        {
            string domainName = null;
            string userName = null;
            int index = login.IndexOfAny(new char[] {'\\', '/'});
            if (index != -1)
            {
                domainName = login.Substring(0, index);
                userName = login.Substring(index + 1);
            }
            else
            {
                index = login.IndexOf('@');
                if (index != -1)
                {
                    userName = login.Substring(0, index);
                    domainName = login.Substring(index + 1);
                }
                else
                {
                    domainName = System.Environment.MachineName;
                    userName = login;
                }
            }
            var entry = new DirectoryEntry("WinNT://" + domainName  + "/" + userName);
            return (byte[]) entry.Properties["objectSid"].Value;
        }

        public static string GetLocalMachineSID()
        {
            var id = GetLocalMachineSecurityIdentifier();
            if (string.IsNullOrWhiteSpace(Meltavex.Common.Configuration.Settings.Tenant))
            {
                return id.Value;
            }
            else
            {
                return string.Format("{0}@{1}", id.Value, Meltavex.Common.Configuration.Settings.Tenant);
            }
        }

        public static SecurityIdentifier GetLsaSecurityIdentifier()
        {
            return Win32.GetLocalMachineSecurityIdentifier();
        }

        /// <summary>
        /// Finds a stable machine SID and caches it for the process. The order is the stored
        /// registry value, then the domain computer account "NAME$", then the local machine account
        /// name. It throws only when all three fail.
        /// </summary>
        private static SecurityIdentifier GetLocalMachineSecurityIdentifier()
        {
            // The cache is a plain static with no lock, so concurrent first calls may each run the
            // lookup. Each run stores its own result.
            if (_localMachineSecurityID != null) return _localMachineSecurityID;

            //
            // obvious place for ID...
            // registry value under: HKLM\SYSTEM\Meltavex\ID
            //
            try
            {
                RegistryKey system = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("System", false);
                if (system != null)
                {
                    RegistryKey meltavexKey = system.OpenSubKey("Meltavex");
                    if (meltavexKey != null)
                    {
                        // A value that is present but cannot be parsed as an SDDL SID throws
                        // inside the try and falls through to the account lookups.
                        var preCreatedId = meltavexKey.GetValue("ID", string.Empty) as string;
                        if (!string.IsNullOrEmpty(preCreatedId))
                        {
                            Win32._localMachineSecurityID = new SecurityIdentifier(preCreatedId);
                            return _localMachineSecurityID;
                        }
                    }
                }
            }
            catch (Exception)
            { }

            //
            // looking for domain based ID...
            //
            int BufferSize = 0;
            int DomainNameSize = 256;
            // A domain computer account is named after the host with a trailing '$'.
            string hostname = System.Environment.MachineName + "$";
            Int16 SidType = 0;
            IntPtr Sid = System.IntPtr.Zero;
            try
            {
                // The first call passes a null buffer so that it fails and reports the required
                // sizes through BufferSize and DomainNameSize.
                var check = Win32.LookupAccountName(null, hostname, Sid, ref BufferSize, null, ref DomainNameSize, ref SidType);
                if (check == 0)
                {
                    check = Marshal.GetLastWin32Error();
                    // The second call is attempted only if a SID size came back and the domain
                    // name needs fewer than 256 characters.
                    if (BufferSize > 0 && DomainNameSize < 256)
                    {
                        StringBuilder DomainName = new StringBuilder(DomainNameSize);
                        Sid = Marshal.AllocHGlobal(BufferSize);
                        if (Win32.LookupAccountName(null, hostname, Sid, ref BufferSize, DomainName, ref DomainNameSize, ref SidType) != 0)
                        {
                            // The SID bytes are copied into managed memory before the native
                            // buffer is freed.
                            byte[] SidArray = new byte[BufferSize];
                            Marshal.Copy(Sid, SidArray, 0, BufferSize);
                            Marshal.FreeHGlobal(Sid);
                            if (SidArray != null)
                            {
                                Win32._localMachineSecurityID = new SecurityIdentifier(SidArray, 0);
                                return _localMachineSecurityID;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            { }

            //
            // looking for local registrar ID...
            //
            hostname = System.Environment.MachineName;
            try
            {
                // This reuses the two-call size probe on the plain machine name.
                var check = Win32.LookupAccountName(null, hostname, Sid, ref BufferSize, null, ref DomainNameSize, ref SidType);
                if (check == 0)
                {
                    check = Marshal.GetLastWin32Error();
                    if (BufferSize > 0 && DomainNameSize < 256)
                    {
                        StringBuilder DomainName = new StringBuilder(DomainNameSize);
                        Sid = Marshal.AllocHGlobal(BufferSize);
                        if (Win32.LookupAccountName(null, hostname, Sid, ref BufferSize, DomainName, ref DomainNameSize, ref SidType) != 0)
                        {
                            byte[] SidArray = new byte[BufferSize];
                            Marshal.Copy(Sid, SidArray, 0, BufferSize);
                            Marshal.FreeHGlobal(Sid);
                            if (SidArray != null)
                            {
                                Win32._localMachineSecurityID = new SecurityIdentifier(SidArray, 0);
                                return _localMachineSecurityID;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            { }

            // This is reached only when the registry value and both account lookups all fail.
            throw new ApplicationException("Unable to determine unique machine identifier.");
        }

        /// <summary>
        /// Persists a SID string under HKLM\System\Meltavex\ID so that later lookups take it first.
        /// Anything from the first '@' onward is dropped, and null or empty input is ignored.
        /// </summary>
        public static void CommitLocalSID(String sddl)
        {
            if (string.IsNullOrEmpty(sddl)) return;

            int index = sddl.IndexOf('@');
            // The test is index > 0, not >= 0, so a string that starts with '@' is stored
            // unchanged.
            if (index > 0)
            {
                sddl = sddl.Substring(0, index);
            }
            try
            {
                // Writing under HKLM needs administrative rights, and any failure, including a
                // missing System key, is silently ignored.
                RegistryKey system = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("System", true);
                RegistryKey meltavexKey = system.OpenSubKey("Meltavex", true);
                if (meltavexKey == null)
                {
                    meltavexKey = system.CreateSubKey("Meltavex");
                }
                meltavexKey.SetValue("ID", sddl, Microsoft.Win32.RegistryValueKind.String);
            }
            catch (Exception)
            { }
        }
    }
}
