/*
 * Wraps Windows logon and account-lookup calls and works out a security identifier for the local
 * machine. GetLocalMachineSID and GetLsaSecurityIdentifier both go through a resolver. The
 * resolver caches its result in a static field. It reads a SID string from a registry value first.
 * If that fails, it asks LookupAccountName for the machine account, and throws if nothing works.
 * CommitLocalSID writes a SID string back to that same registry value. GetSecurityID is separate:
 * it turns a login name into raw SID bytes through the WinNT directory provider.
 */
using System;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace Meltavex.Security
{
    public class Win32
    {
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
		/// Shared by every caller. When it is not null or whitespace, GetLocalMachineSID appends it
		/// to the SID after an '@'.
		/// </summary>
		public static string Tenant = null;
		private const Int32 _ErrorInsufficientBuffer = 122;
        private const string _AdvApi32 = "Advapi32.dll";
        private const string _Kernel32 = "kernel32.dll";

        [DllImport(_AdvApi32, SetLastError = true)]
        public static extern bool LogonUser(string username, string domain, string password, LogonType logonType, LogonProvider logonProvider, ref IntPtr token);

        [DllImport(_AdvApi32)]
        private static extern UInt32 GetLengthSid(IntPtr pSid);

		[DllImport(_AdvApi32, SetLastError = true)]
		static extern Int32 IsValidSid(IntPtr pSid);

		[DllImport(_AdvApi32, SetLastError = true)]
		public static extern Int32 LookupAccountName([MarshalAs(UnmanagedType.LPTStr)] string serverName, [MarshalAs(UnmanagedType.LPTStr)] string accountName, IntPtr sid, ref Int32 sidSize, StringBuilder domainName, ref Int32 domainNameSize, ref Int16 sidUse);

		[DllImport(_Kernel32, SetLastError = true)]
		public static extern Int32 CloseHandle(IntPtr handle);

		/// <summary>
		/// Reads the binary SID from offset 0 and returns its string form, for example
		/// "S-1-5-21-…".
		/// </summary>
		public static string GetSidAsString(byte[] sid)
		{
			SecurityIdentifier securityId = new SecurityIdentifier(sid, 0);
			return securityId.Value;
		}

		/// <summary>
		/// A slash is checked before '@', so "srv\alice" gives machine "srv" and user "alice".
		/// "alice@srv" gives the same pair. A bare "alice" uses the current machine name.
		/// </summary>
		public static byte[] GetSecurityID(string login)
		{
			string machineName, loginName;
			int delimiter = login.IndexOfAny(new char[] { '\\', '/' });
			if(delimiter != -1)
			{
				machineName = login.Substring(0, delimiter);
				loginName = login.Substring(delimiter + 1);
			}
			else
			{
				delimiter = login.IndexOf('@');
				if(delimiter != -1)
				{
					loginName = login.Substring(0, delimiter);
					machineName = login.Substring(delimiter + 1);
				}
				else
				{
					machineName = Environment.MachineName;
					loginName = login;
				}
			}

			using(DirectoryEntry de = new DirectoryEntry("WinNT://" + machineName + "/" + loginName))
			{
				return (byte[])de.Properties["objectSid"].Value;
			}
		}

        /// <summary>
        /// Example: for SID "S-1-5-21-1-2-3" with Tenant "t1", this returns "S-1-5-21-1-2-3@t1".
        /// </summary>
        public static string GetLocalMachineSID()
        {
			SecurityIdentifier id = GetLocalMachineSecurityIdentifier();

			if (string.IsNullOrWhiteSpace(Tenant))
				return id.Value;
			return string.Format("{0}@{1}", id.Value, Tenant);
        }

        /// <summary>
        /// Returns the same cached machine identifier, without the Tenant suffix.
        /// </summary>
        public static SecurityIdentifier GetLsaSecurityIdentifier()
        {
            return GetLocalMachineSecurityIdentifier();
        }

		/// <summary>
		/// Once this is set it is never cleared. Later calls skip the registry and API entirely,
		/// even after CommitLocalSID writes a new value.
		/// </summary>
		private static SecurityIdentifier _LocalMachineSecurityID = null;
        private static SecurityIdentifier GetLocalMachineSecurityIdentifier()
        {
			if (_LocalMachineSecurityID != null)
				return _LocalMachineSecurityID;

			const string keyValueName = @"ID";

            try
            {
                RegistryKey system = Registry.LocalMachine.OpenSubKey(@"System", false);

				if (system != null)
				{
					RegistryKey nova = system.OpenSubKey("Meltavex");
					if (nova != null)
					{
						// A missing value comes back as the empty default and falls through to the
						// API lookup. A malformed SDDL string makes the constructor throw, and the
						// empty catch sends that to the lookup as well.
						var v = nova.GetValue(keyValueName, string.Empty) as string;
						if (!string.IsNullOrEmpty(v))
						{
							_LocalMachineSecurityID = new SecurityIdentifier(v);
							return _LocalMachineSecurityID;
						}
					}
				}
            }
            catch (Exception)
            {
            }

			// With a zero size and null buffers, the first LookupAccountName call acts as a size
			// probe. It fails, but it writes the required SID size and domain-name length into
			// size and sbSize.
			Int32 size = 0;
			Int32 sbSize = 256;
			StringBuilder sb;
			Int16 type = 0;
			IntPtr sid = IntPtr.Zero;

			try
			{
				// Query the system for a fully qualified machine record since this will
				// most accurately identify us on on the network.  User may have renamed
				// the machine name since boot causing DNS refreshes.
				string machineName = Environment.MachineName + '$';
				// The trailing '$' names the computer's own machine account rather than a user.
				Int32 status = LookupAccountName(null, machineName, sid, ref size, null, ref sbSize, ref type);
				if (status == 0)
				{
					Int32 err = Marshal.GetLastWin32Error();
					// Goes on only when the probe reported a SID size and a domain name shorter
					// than 256 characters.
					if (size > 0 && sbSize < 256)
					{
						sb = new StringBuilder(sbSize);
						sid = Marshal.AllocHGlobal(size);
						status = LookupAccountName(null, machineName, sid, ref size, sb, ref sbSize, ref type);

						if (status != 0)
						{
							// Copies the SID into a managed array before freeing the unmanaged
							// buffer, so SecurityIdentifier works only from managed bytes.
							byte[] data = new byte[size];
                            Marshal.Copy(sid, data, 0, size);
							Marshal.FreeHGlobal(sid);

							if (data != null)
							{
								_LocalMachineSecurityID = new SecurityIdentifier(data, 0);
								return _LocalMachineSecurityID;
							}
						}
					}
				}
			}
			catch (Exception)
			{
				// API call is a best effort approach
			}
			// Second attempt, with the bare machine name. It starts from the size, sbSize and type
			// values left behind by the first attempt.
			try
			{
				string machineName = Environment.MachineName;

				// Second attempt tries to get small name.  This will cause issues on some reinstall boots after we renamed
				// the machine name in the past, but any actual login will have already committed the fully qualified name
				Int32 status = LookupAccountName(null, machineName, sid, ref size, null, ref sbSize, ref type);
				if (status == 0)
				{
					Int32 err = Marshal.GetLastWin32Error();
					if (size > 0 && sbSize < 256)
					{
						sb = new StringBuilder(sbSize);
						sid = Marshal.AllocHGlobal(size);
						status = LookupAccountName(null, machineName, sid, ref size, sb, ref sbSize, ref type);

						if (status != 0)
						{
							byte[] data = new byte[size];
							Marshal.Copy(sid, data, 0, size);
							Marshal.FreeHGlobal(sid);

							if (data != null)
							{
								_LocalMachineSecurityID = new SecurityIdentifier(data, 0);
								return _LocalMachineSecurityID;
							}
						}
					}
				}
			}
			catch (Exception)
			{
				// API call is a best effort approach
			}

			// Reached only when the registry value and both lookups have all failed. Callers of
			// either public accessor get this exception.
			throw new ApplicationException("Unable to determine unique machine identifier.");
		}

        public static void CommitLocalSID(string sddl)
        {
            if (string.IsNullOrEmpty(sddl))
                return;

			int delimiter = sddl.IndexOf('@');
			if (delimiter > 0)
				sddl = sddl.Substring(0, delimiter);

            const string keyValueName = @"ID";

            try
            {
                RegistryKey system = Registry.LocalMachine.OpenSubKey(@"System", true);

				// Opens the existing subkey for writing, or creates it if it does not exist.
				RegistryKey nova = system.OpenSubKey("Meltavex", true) ?? system.CreateSubKey("Meltavex");
				nova.SetValue(keyValueName, sddl, RegistryValueKind.String);
            }
            catch (Exception)
            {
            }
        }
    }
}
