using System;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Text;
using System.DirectoryServices;
using Meltavex.Common.Configuration;

internal class MachineIdentity
{
    /// <summary>
    /// Numbers are the Win32 LOGON32 constants passed straight to LogonUser, so they must not
    /// change.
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

    [DllImport("Advapi32.dll", EntryPoint = "LogonUser", SetLastError = true)]
    public static extern bool LogonUser(string userName, string domain, string password, LogonType logonType, LogonProvider logonProvider, ref IntPtr token);

    [DllImport("Advapi32.dll", EntryPoint = "GetLengthSid")]
    private static extern UInt32 GetLengthSid(IntPtr pSid);
    [DllImport("Advapi32.dll", EntryPoint = "IsValidSid", SetLastError = true)]
    static extern int IsValidSid(IntPtr pSid);
    [DllImport("Advapi32.dll", EntryPoint = "LookupAccountName", SetLastError = true)]
    public static extern int LookupAccountName(
                string lpSystemName,
                string lpAccountName,
                IntPtr lpSid,
                ref int cbSid,
                StringBuilder ReferencedDomainName,
                ref int cchReferencedDomainName,
                ref short peUse
            );

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    extern public static int CloseHandle(IntPtr handle);

    /// <summary>
    /// Converts from a byte array of a sid to the SID string
    /// </summary>
    /// <param name="data">The byte array returned by GetAccountSid</param>
    /// <returns>An SID string.</returns>
    public static string FormatSid(byte[] data)
    {
        var sid = new SecurityIdentifier(data, 0);
        return sid.Value;
    }

    /// <summary>
    /// Gets the byte form of the sid of the specified account.
    /// </summary>
    /// <param name="username">The user to resolve a a byte array of the SID for</param>
    /// <remarks>
    /// This should be used to store the SID in a remote location (e.g. database server),
    /// The wire format for a binary SID is the internal binary format used in Windows security IDs.
    /// Consequently, you can transport this binary SID across any Windows security subsystem including 
    /// the Security Reference Monitor, a Security Provider, or protected APIs. 
    /// No further interpretation of this buffer by external software is required.
    /// Use FormatSid to transform the SID bytes to a string.
    /// </remarks>
    public static byte[] GetAccountSid(string username)
    {
        string machine;
        string local;
        // Splits at the first '\' or '/'; only when neither is present is '@' tried. Example:
        // "HOST\svc" and "svc@HOST" both give machine HOST and account svc.
        int machineIndex = username.IndexOfAny(new char[] { '\\', '/' });
        if (machineIndex != -1)
        {
            machine = username.Substring(0, machineIndex);
            local = username.Substring(machineIndex + 1);
        }
        else
        {
            machineIndex = username.IndexOf('@');
            if (machineIndex != -1)
            {
                local = username.Substring(0, machineIndex);
                machine = username.Substring(machineIndex + 1);
            }
            else
            {
                // A bare name is looked up on the local machine.
                machine = Environment.MachineName;
                local = username;
            }
        }

        // Resolved through the WinNT directory provider; an unknown account throws from the
        // directory lookup.
        DirectoryEntry directoryEntry = new DirectoryEntry("WinNT://" + machine + "/" + local);

        var result = (Byte[])directoryEntry.Properties["objectSid"].Value;
        return result;
    }

    /// <summary>
    /// Gets a unique identifier for this machine
    /// </summary>
    public static string GetMachineIdentifier()
    {
        var identifier = GetServerIdInnerDomainSid();
        // With a tenant the result is "SID@tenant". StoreMachineId strips that suffix, so the
        // stored value is always the bare SID.
        if (string.IsNullOrWhiteSpace(Settings.Tenant))
            return identifier.Value;

        return string.Format("{0}@{1}", identifier.Value, Settings.Tenant);
    }

    /// <summary>
    /// Gets a unique identifier for this machine
    /// </summary>
    public static SecurityIdentifier GetMachineSid()
    {
        return GetServerIdInnerDomainSid();
    }

    /// <summary>
    /// The first SID found is kept for the life of the process; later registry changes are not
    /// seen.
    /// </summary>
    private static SecurityIdentifier _cachedSid = null;

    private static SecurityIdentifier GetServerIdInnerDomainSid()
    {
        if (_cachedSid != null)
            return _cachedSid;

        Int32 cbSid = 0, referencedDomainNameLength = 1024;
        string username;
        Int16 peUse = 0;
        IntPtr cbSidPtr = IntPtr.Zero;


        // First we attempt to pull it from the registry, the installer
        // sets this value for us.
        try
        {
            // Any failure here, including a stored value that is not a valid SID string, falls
            // through to the account lookups.
            var ntKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("System");
            if (ntKey != null)
            {
                var novKey = ntKey.OpenSubKey("Meltavex");
                if (novKey != null)
                {
                    string value = novKey.GetValue("ID", string.Empty) as string;
                    if (!string.IsNullOrEmpty(value))
                    {
                        _cachedSid = new SecurityIdentifier(value);
                        return _cachedSid;
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        // The API writes the required sizes back into these, so they are reset before the size
        // query.
        cbSid = 0;
        referencedDomainNameLength = 256;
        // The trailing '$' names the computer's own account. The plain machine name is tried only
        // if this fails.
        username = Environment.MachineName + "$";
        peUse = 0;
        cbSidPtr = System.IntPtr.Zero;
        try
        {
            // Size query with no buffer: failure is expected, and cbSid receives the bytes needed
            // for the second call.
            int success = LookupAccountName(null, username, cbSidPtr, ref cbSid, null, ref referencedDomainNameLength, ref peUse);
            if (success == 0)
            {
                System.Runtime.InteropServices.Marshal.GetLastWin32Error();

                // Only proceeds when a size came back and the domain name fits under 256
                // characters.
                if (cbSid > 0 && referencedDomainNameLength < 256)
                {
                    StringBuilder referencedDomainName = new StringBuilder(referencedDomainNameLength);
                    cbSidPtr = Marshal.AllocHGlobal(cbSid);
                    success = LookupAccountName(null, username, cbSidPtr, ref cbSid, referencedDomainName, ref referencedDomainNameLength, ref peUse);

                    if (success != 0)
                    {
                        byte[] sidBytes = new byte[cbSid];
                        Marshal.Copy(cbSidPtr, sidBytes, 0, cbSid);
                        Marshal.FreeHGlobal(cbSidPtr);
                        if (sidBytes != null)
                        {
                            _cachedSid = new SecurityIdentifier(sidBytes, 0);
                            return _cachedSid;
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        username = Environment.MachineName;
        try
        {
            int success = LookupAccountName(null, username, cbSidPtr, ref cbSid, null, ref referencedDomainNameLength, ref peUse);
            if (success == 0)
            {
                System.Runtime.InteropServices.Marshal.GetLastWin32Error();

                if (cbSid > 0 && referencedDomainNameLength < 256)
                {
                    StringBuilder referencedDomainName = new StringBuilder(referencedDomainNameLength);
                    cbSidPtr = Marshal.AllocHGlobal(cbSid);
                    success = LookupAccountName(null, username, cbSidPtr, ref cbSid, referencedDomainName, ref referencedDomainNameLength, ref peUse);

                    if (success != 0)
                    {
                        byte[] sidBytes = new byte[cbSid];
                        System.Runtime.InteropServices.Marshal.Copy(cbSidPtr, sidBytes, 0, cbSid);
                        Marshal.FreeHGlobal(cbSidPtr);
                        if (sidBytes != null)
                        {
                            _cachedSid = new SecurityIdentifier(sidBytes, 0);
                            return _cachedSid;
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        // Reached only when the registry value and both account lookups have all failed.
        throw new ApplicationException("Unable to determine unique machine identifier.");
    }

    /// <summary>
    /// Sets the Unique machine ID. This is called by the setup program. Once the machine is
    /// Setup, the ID should never change unless the machine is rebuilt from scratch.
    /// </summary>
    /// <param name="id">The machine ID; any "@tenant" suffix is dropped.</param>
    public static void StoreMachineId(string id)
    {
        // Null or empty input leaves any stored ID unchanged.
        if (string.IsNullOrEmpty(id))
            return;

        // Everything from the first '@' on is dropped, but only when '@' is not the first
        // character. Example: "SID@tenant" is stored as "SID".
        int indexOfAt = id.IndexOf('@');
        if (indexOfAt > 0)
            id = id.Substring(0, indexOfAt);

        try
        {
            var ntKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("System", true);
            var novKey = ntKey.OpenSubKey("Meltavex", true);
            if (novKey == null)
                novKey = ntKey.CreateSubKey("Meltavex");

            // This is the value GetServerIdInnerDomainSid reads first. Errors, such as lacking
            // write access to HKLM, are swallowed, and an SID already cached in this process is
            // not updated.
            novKey.SetValue("ID", id, Microsoft.Win32.RegistryValueKind.String);
        }
        catch (Exception)
        {
        }
    }

}
