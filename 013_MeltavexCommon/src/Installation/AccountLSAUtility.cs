/*
 * Grants Windows account rights through the Local Security Authority and manages local group
 * membership through the NetApi calls. Each public Set... method passes a fixed right name to
 * SetAssignPrivilege. That method resolves the account to a SID with two LookupAccountName calls,
 * opens the local LSA policy, lists the rights the account already holds and adds the right only
 * when it is missing. IsInGroup reads a local group's members at information level 3 and matches
 * names with or without a machine prefix. AddUserToGroup calls IsInGroup first and adds the user
 * only when no match is found. The class holds no fields, so all state lives within each call.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Meltavex.Common.Installation
{
    // http://msdn.microsoft.com/en-us/library/windows/desktop/ms721883(v=vs.85).aspx
    public class AccountLSAUtility
    {
        #region Enum & Structs
        /// <summary>
        /// Access flags OR-ed together in SetAssignPrivilege; the thirteen values are single bits
        /// from 0x1 to 0x1000, so combined they form 0x1FFF.
        /// </summary>
        enum LSA_AccessPolicy : long
        {
            POLICY_VIEW_LOCAL_INFORMATION = 0x00000001L,
            POLICY_VIEW_AUDIT_INFORMATION = 0x00000002L,
            POLICY_GET_PRIVATE_INFORMATION = 0x00000004L,
            POLICY_TRUST_ADMIN = 0x00000008L,
            POLICY_CREATE_ACCOUNT = 0x00000010L,
            POLICY_CREATE_SECRET = 0x00000020L,
            POLICY_CREATE_PRIVILEGE = 0x00000040L,
            POLICY_SET_DEFAULT_QUOTA_LIMITS = 0x00000080L,
            POLICY_SET_AUDIT_REQUIREMENTS = 0x00000100L,
            POLICY_AUDIT_LOG_ADMIN = 0x00000200L,
            POLICY_SERVER_ADMIN = 0x00000400L,
            POLICY_LOOKUP_NAMES = 0x00000800L,
            POLICY_NOTIFICATION = 0x00001000L
        }

        // Based on https://msdn.microsoft.com/en-us/library/windows/desktop/aa378615(v=vs.85).aspx
        private struct LSA_UNICODE_STRING
        {
            /// <summary>
            /// Byte length of the text, not counting any terminator; a 19-character right name
            /// gives 38.
            /// </summary>
            public UInt16 Length;
            /// <summary>
            /// Byte capacity of Buffer; SetAssignPrivilege sets it to Length plus one character,
            /// which is 40 for a 19-character name.
            /// </summary>
            public UInt16 MaximumLength;
            /// <summary>
            /// Points to UTF-16 characters; readers in this class copy exactly Length bytes instead
            /// of scanning for a terminator.
            /// </summary>
            public IntPtr Buffer;
        }

        /// <summary>
        /// Passed to LsaOpenPolicy with every field zeroed, including Length.
        /// </summary>
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public LSA_UNICODE_STRING ObjectName;
            public UInt32 Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }


        /// <summary>
        /// Level-3 member entry holding one domain-qualified account name as a UTF-16 pointer; used
        /// both to read group members and to add one.
        /// </summary>
        private struct LOCALGROUP_MEMBERS_INFO_3
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string domainandname;
        }
        #endregion

        #region LSA PInvoke
        /// <summary>
        /// Returns an NTSTATUS, which SetAssignPrivilege converts with LsaNtStatusToWinError before
        /// testing it against zero.
        /// </summary>
        [DllImport("advapi32.dll", PreserveSig = true)]
        static extern uint LsaOpenPolicy(
            ref LSA_UNICODE_STRING SystemName,
            ref LSA_OBJECT_ATTRIBUTES ObjectAttributes,
            int DesiredAccess,
            out IntPtr PolicyHandle
            );

        /// <summary>
        /// Receives the SID found by LookupAccountName and an array of LSA_UNICODE_STRING right
        /// names together with their count.
        /// </summary>
        [DllImport("advapi32.dll", PreserveSig = true, SetLastError = true)]
        static extern uint LsaAddAccountRights(
            IntPtr PolicyHandle,
            IntPtr AccountSid,
            LSA_UNICODE_STRING[] UserRights,
            uint CountOfRights
            );

        [DllImport("advapi32")]
        public static extern void FreeSid(IntPtr pSid);

        /// <summary>
        /// Called twice: a first call with zero sizes reports the SID and domain buffer sizes
        /// needed, and the second fills buffers of those sizes.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool LookupAccountName(
          string lpSystemName,
          string lpAccountName,
          IntPtr psid,
          ref int cbsid,
          StringBuilder domainName,
          ref int cbdomainLength,
          ref int use);

        [DllImport("advapi32")]
        static extern bool IsValidSid(IntPtr pSid);

        [DllImport("advapi32.dll")]
        static extern uint LsaClose(IntPtr ObjectHandle);

        [DllImport("kernel32.dll")]
        static extern uint GetLastError();
        
        [DllImport("advapi32.dll")]
        static extern uint LsaNtStatusToWinError(uint status);

        /// <summary>
        /// On success returns a block of LSA_UNICODE_STRING entries laid out one after another,
        /// which the caller releases with LsaFreeMemory.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern uint LsaEnumerateAccountRights(
            IntPtr PolicyHandle,
            IntPtr AccountSid,
            out IntPtr UserRights,
            out uint CountOfRights);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern uint LsaFreeMemory(IntPtr Buffer);
        #endregion

        #region Utility
        /// <summary>
        /// Grants SeIncreaseQuotaPrivilege. Like the three methods below, it returns
        /// SetAssignPrivilege's result, which is 0 whenever no exception is thrown.
        /// </summary>
        public static uint SetIncreaseQuotaPrivilege(string accountName)
        {
            return SetAssignPrivilege(accountName, "SeIncreaseQuotaPrivilege");
        }

        public static uint SetAssignPrimaryTokenPrivilege(string accountName)
        {
            return SetAssignPrivilege(accountName, "SeAssignPrimaryTokenPrivilege");
        }

        public static uint SetServiceLogonRight(string accountName)
        {
            return SetAssignPrivilege(accountName, "SeServiceLogonRight");
        }

        public static uint SetBatchLogonRight(string accountName)
        {
            return SetAssignPrivilege(accountName, "SeBatchLogonRight");
        }

        /// <summary>
        /// Looks up the account SID, opens the local policy, checks whether the right is already
        /// present and adds it if not. A failing lookup, policy open or add throws an Exception
        /// whose Data holds the account name and Windows error code. Because every non-zero code
        /// throws, a normal return always carries 0.
        /// </summary>
        private static uint SetAssignPrivilege(string accountName, string privilege)
        {
            uint winErrorCode = 0;

            // Get the SID for the account specified...

            // Declarations for Lookup
            IntPtr sid = IntPtr.Zero;
            // Zero sizes and a null SID make the first lookup report the required buffer sizes
            // instead of filling anything.
            int sidLength = 0;
            StringBuilder domainName = new StringBuilder();
            int domainLength = 0;
            int use = 0;

            // Initial LookUp to grab sidLength and domainLength
            LookupAccountName(string.Empty, accountName, sid, ref sidLength, domainName, ref domainLength, ref use);

            // Buffers are sized from what the first call reported, so the second call can fill
            // them.
            domainName = new StringBuilder(domainLength);
            sid = Marshal.AllocHGlobal(sidLength);

            // Real LookUp.
            if (!LookupAccountName(string.Empty, accountName, sid, ref sidLength, domainName, ref domainLength, ref use))
            {
                // The Win32 code is carried in the exception Data under WindowsErrorCode along
                // with the account name.
                winErrorCode = GetLastError();
                throw new Exception("Couldn't find an account.") {Data = {{"AccountName", accountName}, {"WindowsErrorCode", winErrorCode}}};
            }

            // We have determined the SID.
            LSA_UNICODE_STRING lsaSystemName = new LSA_UNICODE_STRING();
            // Requests every access right the enum defines; with the empty lsaSystemName declared
            // above, the policy opened is the local machine's.
            int access = (int)LSA_AccessPolicy.POLICY_VIEW_LOCAL_INFORMATION |
                                    (int)LSA_AccessPolicy.POLICY_VIEW_AUDIT_INFORMATION |
                                    (int)LSA_AccessPolicy.POLICY_GET_PRIVATE_INFORMATION |
                                    (int)LSA_AccessPolicy.POLICY_TRUST_ADMIN |
                                    (int)LSA_AccessPolicy.POLICY_CREATE_ACCOUNT |
                                    (int)LSA_AccessPolicy.POLICY_CREATE_SECRET |
                                    (int)LSA_AccessPolicy.POLICY_CREATE_PRIVILEGE |
                                    (int)LSA_AccessPolicy.POLICY_SET_DEFAULT_QUOTA_LIMITS |
                                    (int)LSA_AccessPolicy.POLICY_SET_AUDIT_REQUIREMENTS |
                                    (int)LSA_AccessPolicy.POLICY_AUDIT_LOG_ADMIN |
                                    (int)LSA_AccessPolicy.POLICY_SERVER_ADMIN |
                                    (int)LSA_AccessPolicy.POLICY_LOOKUP_NAMES |
                                    (int)LSA_AccessPolicy.POLICY_NOTIFICATION;
            IntPtr lsaHandle = IntPtr.Zero;

            // The object attributes are left all zero, and only a reference to the structure is
            // handed to LsaOpenPolicy.
            LSA_OBJECT_ATTRIBUTES lsaAttributes = new LSA_OBJECT_ATTRIBUTES();
            lsaAttributes.Length = 0;
            lsaAttributes.RootDirectory = IntPtr.Zero;
            lsaAttributes.ObjectName = new LSA_UNICODE_STRING();
            lsaAttributes.Attributes = 0;
            lsaAttributes.SecurityDescriptor = IntPtr.Zero;
            lsaAttributes.SecurityQualityOfService = IntPtr.Zero;

            // Get a LSA Handle and Policy.
            uint result = LsaOpenPolicy(ref lsaSystemName, ref lsaAttributes, access, out lsaHandle);

            // Convert to Win32 Error it if there is an issue.
            winErrorCode = LsaNtStatusToWinError(result);
            // A status of 0 maps to Win32 code 0, so any non-zero value here means the policy
            // could not be opened.
            if (winErrorCode != 0)
            {
                throw new Exception("Could not open an LSA Policy.") {Data = {{"WindowsErrorCode", winErrorCode}, {"AccountName", accountName}}};
            }

            // Determine if the user has all the rights we are about to assign.
            bool hasAllUserRights = false;
            IntPtr rights;
            uint rightsCount;

            // Reads the rights the account already holds; a non-zero status leaves
            // hasAllUserRights false, so the add below still runs.
            result = LsaEnumerateAccountRights(lsaHandle, sid, out rights, out rightsCount);

            try
            {
                if (result == 0/*STATUS_SUCCESS*/)
                {
                    // The returned block is walked entry by entry: each step reads one structure
                    // and moves the pointer forward by its marshalled size.
                    LSA_UNICODE_STRING[] rightsList = new LSA_UNICODE_STRING[rightsCount];
                    IntPtr buffer = rights;
                    for (int i = 0; i < rightsCount; i++)
                    {
                        rightsList[i] = (LSA_UNICODE_STRING)Marshal.PtrToStructure(buffer, typeof(LSA_UNICODE_STRING));
                        buffer += Marshal.SizeOf(typeof(LSA_UNICODE_STRING));
                        // Length is in bytes, so dividing by CharSize (2) gives the character
                        // count; for example, 38 bytes become 19 characters.
                        char[] cvt = new char[rightsList[i].Length / UnicodeEncoding.CharSize];
                        Marshal.Copy(rightsList[i].Buffer, cvt, 0, cvt.Length);
                        string right = new string(cvt, 0, cvt.Length);
                        // Exact, case-sensitive match against the requested right; the first match
                        // stops the scan.
                        if (right.Equals(privilege))
                        {
                            hasAllUserRights = true;
                            break;
                        }
                    }
                }
            }
            finally
            {
                // The block from LsaEnumerateAccountRights is released in finally, so a failure
                // while reading entries still frees it.
                LsaFreeMemory(rights);
            }

            // Privilege assignment.
            if (!hasAllUserRights)
            {
                // A single-entry array carries the right name to LsaAddAccountRights, and the
                // count argument of 1 matches its length.
                LSA_UNICODE_STRING[] accountRights = new LSA_UNICODE_STRING[1];
                accountRights[0] = new LSA_UNICODE_STRING();
                accountRights[0].Buffer = Marshal.StringToHGlobalUni(privilege);
                // For SeServiceLogonRight (19 characters), Length is 38 and MaximumLength is 40;
                // the extra 2 bytes cover the terminator that StringToHGlobalUni writes.
                accountRights[0].Length = (ushort)(privilege.Length * UnicodeEncoding.CharSize);
                accountRights[0].MaximumLength = (ushort)((privilege.Length + 1) * UnicodeEncoding.CharSize);

                // The NTSTATUS is converted at once so the same zero test used after LsaOpenPolicy
                // applies here.
                winErrorCode = LsaNtStatusToWinError(LsaAddAccountRights(lsaHandle, sid, accountRights, 1));

                if (winErrorCode != 0)
                {
                    throw new Exception("Couldn't update user rights") {Data = {{"AccountName", accountName}, {"WindowsErrorCode", winErrorCode}}};
                }
            }

            // Cleanup.
            LsaClose(lsaHandle);
            FreeSid(sid);

            // This line is reached only with winErrorCode 0, set by either the open check or the
            // add check.
            return winErrorCode;
        }
        #endregion

        #region Local Group Membership

        // GroupMembership in Local Groups http://msdn.microsoft.com/en-us/library/windows/desktop/aa370282(v=vs.85).aspx
        // Parameters http://msdn.microsoft.com/en-us/library/windows/desktop/aa370585(v=vs.85).aspx
        // You must be an Administrator to call the 1-5 level, but 3 works just fine.
        [DllImport("NetAPI32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetLocalGroupGetMembers([MarshalAs(UnmanagedType.LPWStr)] string servername, [MarshalAs(UnmanagedType.LPWStr)] string localgroupname, Int32 level, out IntPtr bufptr, int prefmaxlen, out int entriesread, out int totalentries, IntPtr resume_handle);

        // Frees memory allocated by some Net... calls. http://msdn.microsoft.com/en-us/library/windows/desktop/aa370484(v=vs.85).aspx
        [DllImport("Netapi32.dll", SetLastError = true)]
        static extern int NetApiBufferFree(IntPtr Buffer);

        /// <summary>
        /// Returns true when any member of the local group matches userName exactly, either in full
        /// or after dropping everything up to the first backslash. If the call reports no entries
        /// read, the result is false.
        /// </summary>
        public static bool IsInGroup(string groupName, string userName)
        {
            int entriesRead, totalEntries;
            IntPtr resumeHandle = IntPtr.Zero;
            IntPtr membersInfoBuf = IntPtr.Zero;
            bool userFound = false;

            // Get group members.
            NetLocalGroupGetMembers(null, groupName, 3, out membersInfoBuf, -1, out entriesRead, out totalEntries, resumeHandle);

            // entriesRead counts the entries in the single buffer returned; with a prefmaxlen of
            // -1, all members come back in one call and the resume handle is not used.
            if (entriesRead > 0)
            {
                IntPtr tmpBuf = membersInfoBuf;
                for (int i = 0; i < entriesRead; i++)
                {
                    LOCALGROUP_MEMBERS_INFO_3 groupInfo = (LOCALGROUP_MEMBERS_INFO_3)Marshal.PtrToStructure(tmpBuf, typeof(LOCALGROUP_MEMBERS_INFO_3));
                    // Entries are contiguous, so the pointer moves forward by one structure's size
                    // each time.
                    tmpBuf = IntPtr.Add(tmpBuf, Marshal.SizeOf(typeof(LOCALGROUP_MEMBERS_INFO_3)));

                    string memberName = groupInfo.domainandname;
                    // remove local machine name from the group membership if it is there.
                    string memberNameNoMachine = memberName.Contains("\\") ? memberName.Substring(memberName.IndexOf("\\") + 1) : memberName;

                    // The comparison is case-sensitive: for a member "MACHINE\svcuser", both
                    // "MACHINE\svcuser" and "svcuser" match, but "SVCUSER" does not.
                    if (memberName.Equals(userName) || memberNameNoMachine.Equals(userName))
                    {
                        userFound = true;
                        break;
                    }
                }
            }

            // Cleanup.
            if (membersInfoBuf != IntPtr.Zero)
            {
                // The buffer was allocated by the Net call and is released with NetApiBufferFree
                // whether or not a match was found.
                NetApiBufferFree(membersInfoBuf);
                membersInfoBuf = IntPtr.Zero;
            }

            return userFound;
        }

        // Adding members. http://msdn.microsoft.com/en-us/library/windows/desktop/aa370278(v=vs.85).aspx
        [DllImport("netapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern int NetLocalGroupAddMembers([MarshalAs(
            UnmanagedType.LPWStr)] string lpwstr,
            [MarshalAs(UnmanagedType.LPWStr)] string lpwstr1,
            uint dw, ref LOCALGROUP_MEMBERS_INFO_3 buffer,
            uint dword1);

        /// <summary>
        /// Adds userName to the local group unless IsInGroup already finds it; the name travels in
        /// a single level-3 entry.
        /// </summary>
        public static void AddUserToGroup(string groupName, string userName)
        {
            if (IsInGroup(groupName, userName))
                return; // our work is already done.

            LOCALGROUP_MEMBERS_INFO_3 group = new LOCALGROUP_MEMBERS_INFO_3();
            group.domainandname = userName;

            int error = 0;
            // Level 3 with a count of 1 adds exactly the one entry held in group.
            int ret = NetLocalGroupAddMembers(null, groupName, 3, ref group, 1);
            error = ret;

            // Code 1378 (member already in the group) counts as success, so a name that
            // IsInGroup's text comparison missed still succeeds. Other non-zero codes throw with a
            // readable message from GetLocalGroupErrorMessage.
            if (ret != 0 && error != 1378)
            {
                throw new Exception("Could not add a user to a local group.") {Data = {{"ErrorNumber", error}, {"ErrorMessage", GetLocalGroupErrorMessage(error)}, {"UserName", userName}, {"GroupName", groupName}}};
            }
        }
        /// <summary>
        /// Maps the Net error codes this class expects to messages; any other code gets the generic
        /// text.
        /// </summary>
        private static string GetLocalGroupErrorMessage(int error)
        {
            string message = "Error number could not be resolved to a description.";
            switch (error)
            {
                case 2220: // NERR_GroupNotFound
                    message = "The group does not exist on this server.";
                    break;
                case 5: // ERROR_ACCESS_DENIED
                    message = "Could not read or modify group information.";
                    break;
                case 1387: // ERROR_MEMBER_NOT_IN_ALIAS
                    message = "The user to add could not be found.";
                    break;
                case 1378: // ERROR_MEMBER_IN_ALIAS
                    message = "This user is already a member of the group specified.";
                    break;
                case 1388: // ERROR_INVALID_MEMBER
                    message = "The user account type is invalid and can't be added to this group.";
                    break;
                default:
                    break;
            }

            return message;
        }
        #endregion
    }
}
