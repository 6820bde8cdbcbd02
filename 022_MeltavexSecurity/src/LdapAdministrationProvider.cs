using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Meltavex.HealthInformation.Data;
using Meltavex.Instrumentation;
using Meltavex.Security.Data.Internal;
using Meltavex.Security.Extensions;
using Meltavex.Utilities;
using Meltavex.Utilities.Cryptography;

namespace Meltavex.Security
{
    /// <summary>
    /// Administers the LDAP directories of the site (connection settings, bind password, role and medical group maps) and reads
    /// users and groups from them. Directory users get the roles and medical groups whose maps name a group they are members of:
    /// a map holds the group's <see cref="LdapDirectoryInfo.GroupUidAttribute"/> value (objectGUID, entryUUID) as ObjectGuid.
    /// </summary>
    /// <remarks>
    /// Passwords reach this class encrypted for the site's encryption certificate (<see cref="CryptoHelper.Encrypt(string, IEncryptionCertificateManager)"/>;
    /// plain text passes through) and are stored encrypted with the security settings' EncryptionKey and a new salt (password format 2).
    /// When the primary server of a directory cannot be reached, its secondary server is used.
    /// </remarks>
    public class LdapAdministrationProvider : ILdapAdministrationInternal
    {
        /// <summary>
        /// The <see cref="ILdapAdministrationInternal"/> instance.
        /// </summary>
        public static ILdapAdministrationInternal Current = new LdapAdministrationProvider();

        /// <summary>
        /// The password format the directory passwords are stored in (see <see cref="EncodingHelper"/>).
        /// </summary>
        private const int _PasswordFormat = 2;

        private const int _DefaultPort = 389;
        private const int _DefaultSslPort = 636;

        internal LdapAdministrationProvider()
        {
        }

        #region Directories, passwords and maps

        public LdapDirectoryInfo[] GetAllLdapDirectories()
        {
            Logging.Default.Verbose("Reading LDAP directories.");
            using var context = new InternalSecurityReadOnlyContext();
            return context.LdapDirectories.OrderBy(d => d.ID).ToArray().Select(d => d.ToLdapDirectoryInfo()).ToArray();
        }

        public LdapDirectoryInfo GetLdapDirectoryByID(LdapDirectory directory)
        {
            return GetDirectory(directory.ID);
        }

        public void DeleteLdapDirectoryByID(LdapDirectory directory)
        {
            Logging.Default.Verbose("Deleting LDAP directory.", directory.ID);
            using var context = new InternalSecurityContext();
            context.LdapDirectoriesDeleteAsync(directory.ID).GetAwaiter().GetResult();
        }

        public int SetLdapDirectoryPassword(LdapDirectoryPassword directoryInfo)
        {
            Logging.Default.Verbose("Setting LDAP directory password.", directoryInfo.ID);
            var password = DecryptPassword(directoryInfo.EncryptedPassword);
            var salt = Encryption.GetNewSaltValue();
            var storedPassword = new EncodingHelper(SecuritySettingsProvider.Current).EncodeData(password, _PasswordFormat, salt);
            using var context = new InternalSecurityContext();
            return context.LdapDirectoryChangePasswordAsync(directoryInfo.ID, storedPassword, BitConverter.ToString(salt), _PasswordFormat.ToString()).GetAwaiter().GetResult();
        }

        public int SaveLdapDirectory(LdapDirectoryInfo ldapDirectoryInfo)
        {
            Logging.Default.Verbose("Saving LDAP directory.", ldapDirectoryInfo.ID, ldapDirectoryInfo.DisplayName);
            var d = ldapDirectoryInfo;
            using var context = new InternalSecurityContext();
            return context.LdapDirectoryInsertOrUpdateAsync(d.ID, d.ServerAddress, d.ServerPort, d.SecondaryServerAddress, d.SecondaryServerPort, d.UserDN, d.UserBaseSearchDN,
                d.BaseSearchDN, d.DisplayName, d.AuthenticationType, d.GroupObjectClasses, d.GroupUidAttribute, d.GroupScope, d.UserSecurityId, d.UserAccountNameAttribute,
                d.UserDistinguishedNameAttribute, d.UserNameAttribute, d.UserGroupMembershipAttribute, d.UserEmailAttribute, d.UserBusinessphoneAttribute, d.UserScope,
                d.UseSsl).GetAwaiter().GetResult();
        }

        public RoleToLdapMapInfo[] GetRoleToLdapMaps(LdapDirectory ldapDirectory)
        {
            using var context = new InternalSecurityReadOnlyContext();
            return context.RoleToLdapMaps.Where(m => m.LdapDirectoryID == ldapDirectory.ID).ToArray().Select(m => m.ToRoleToLdapMapInfo()).ToArray();
        }

        public RoleToLdapMapInfo GetRoleToLdapMapByID(RoleLdapMapID roleLdapMap)
        {
            using var context = new InternalSecurityReadOnlyContext();
            return context.RoleToLdapMaps.SingleOrDefault(m => m.ID == roleLdapMap.ID).ToRoleToLdapMapInfo();
        }

        public void DeleteRoleToLdapMapByID(RoleLdapMapID roleLdapMap)
        {
            Logging.Default.Verbose("Deleting role to LDAP map.", roleLdapMap.ID);
            using var context = new InternalSecurityContext();
            context.RoleToLdapMapDeleteAsync(roleLdapMap.ID).GetAwaiter().GetResult();
        }

        public int SaveRoleToLdapMap(RoleToLdapMapInfo roleToLdapMapInfo)
        {
            Logging.Default.Verbose("Saving role to LDAP map.", roleToLdapMapInfo.ID, roleToLdapMapInfo.RoleID, roleToLdapMapInfo.ObjectGuid);
            using var context = new InternalSecurityContext();
            return context.RoleToLdapMapInsertOrUpdateAsync(roleToLdapMapInfo.ID, roleToLdapMapInfo.RoleID, roleToLdapMapInfo.ObjectGuid, roleToLdapMapInfo.LdapDirectoryID)
                .GetAwaiter().GetResult();
        }

        public MedicalGroupToLdapMapInfo[] GetMedicalGroupToLdapMaps(LdapDirectory ldapDirectory)
        {
            using var context = new InternalSecurityReadOnlyContext();
            return context.MedicalGroupToLdapMaps.Where(m => m.LdapDirectoryId == ldapDirectory.ID).ToArray().Select(m => m.ToMedicalGroupToLdapMapInfo()).ToArray();
        }

        public void DeleteMedicalGroupToLdapMapByID(MedicalGroupLdapMapId medicalGroupLdapMap)
        {
            Logging.Default.Verbose("Deleting medical group to LDAP map.", medicalGroupLdapMap.ID);
            using var context = new InternalSecurityContext();
            context.MedicalGroupToLdapMapDeleteAsync(medicalGroupLdapMap.ID).GetAwaiter().GetResult();
        }

        public int SaveMedicalGroupToLdapMap(MedicalGroupToLdapMapInfo medicalGroupToLdapMapInfo)
        {
            var map = medicalGroupToLdapMapInfo;
            Logging.Default.Verbose("Saving medical group to LDAP map.", map.ID, map.MedicalGroupID, map.ObjectGuid);
            using var context = new InternalSecurityContext();
            return context.MedicalGroupToLdapMapInsertOrUpdateAsync(map.ID, map.MedicalGroupID, map.ObjectGuid, map.LdapDirectoryID).GetAwaiter().GetResult();
        }

        #endregion

        #region Connections and searches

        public bool TestLdapConnection(string encryptedString, LdapDirectoryInfo ldapDirectoryInfo)
        {
            return TestConnection(encryptedString, ldapDirectoryInfo, false);
        }

        public bool TestSecondaryLdapConnection(string encryptedString, LdapDirectoryInfo ldapDirectoryInfo)
        {
            return TestConnection(encryptedString, ldapDirectoryInfo, true);
        }

        public SearchResponse RequestLdapResponseForLdapDirectoryID(LdapDirectorySearchRequest searchInfo)
        {
            var directory = GetDirectory(searchInfo.DirectoryID);
            return Search(directory, GetDirectoryPassword(directory.ID), searchInfo.SearchInfo, searchInfo.CommonNameFilter);
        }

        public SearchResponse RequestLdapResponseWithLdapPwd(ExtendedLdapDirectorySearchRequest searchInfo)
        {
            return Search(searchInfo.DirectoryInfo, DecryptPassword(searchInfo.EncryptedPassword), searchInfo.SearchInfo, searchInfo.CommonNameFilter);
        }

        public List<LdapGroupDNInfo> GetGroupsDNForLdapDirectoryID(LdapDirectory ldapDirectory)
        {
            var directory = GetDirectory(ldapDirectory.ID);
            return GetGroups(directory, GetDirectoryPassword(directory.ID), directory.BaseSearchDN, ParseScope(directory.GroupScope), ldapDirectory.Filter);
        }

        public List<LdapGroupDNInfo> GetGroupsDNInfosLdapDirectoryInfoWithPwd(LdapDirectoryInfoPassword directoryInfoPassword)
        {
            var directory = directoryInfoPassword.DirectoryInfo;
            return GetGroups(directory, DecryptPassword(directoryInfoPassword.EncryptedPassword), directory.BaseSearchDN, ParseScope(directory.GroupScope), null);
        }

        public List<LdapGroupDNInfo> GetSubGroupsDNForLdapDirectory(LdapDirectory ldapDirectory, string baseDN)
        {
            var directory = GetDirectory(ldapDirectory.ID);
            return GetGroups(directory, GetDirectoryPassword(directory.ID), baseDN, SearchScope.OneLevel, ldapDirectory.Filter);
        }

        #endregion

        #region Users

        public LdapUserInfo[] GetUsersWithMappedRoles(bool shouldIncludeLdapMaps = false)
        {
            return GetAllUsersForMappedRoles(null, shouldIncludeLdapMaps);
        }

        [Obsolete("Use GetUsersWithMappedRoles instead")]
        public LdapUserDetailInfo[] GetAllUsersWithMappedRoles(bool shouldIncludeLdapMaps = false)
        {
            var users = GetUsersWithMappedRoles(true);
            using var context = new InternalSecurityReadOnlyContext();
            var roleNames = context.Roles.ToDictionary(r => r.RoleID, r => r.RoleName);
            var medicalGroupNames = context.MedicalGroups.ToDictionary(mg => mg.MedicalGroupID, mg => mg.MedicalGroupName);
            return users.Select(u => new LdapUserDetailInfo
            {
                UserName = u.UserName,
                FirstName = u.FirstName,
                LastName = u.LastName,
                HomePhone = u.HomePhone,
                OfficePhone = u.OfficePhone,
                Email = u.Email,
                DomainName = u.DomainName,
                RoleIds = shouldIncludeLdapMaps ? u.RoleIds : Array.Empty<int>(),
                MedicalGroupIds = shouldIncludeLdapMaps ? u.MedicalGroupIds : Array.Empty<int>(),
                RoleNames = u.RoleIds.Where(roleNames.ContainsKey).Select(id => roleNames[id]).ToArray(),
                MedicalGroupNames = u.MedicalGroupIds.Where(medicalGroupNames.ContainsKey).Select(id => medicalGroupNames[id]).ToArray()
            }).ToArray();
        }

        public LdapUserInfo[] GetAllUsersForMappedRole(int roleId, bool shouldIncludeLdapMaps = false)
        {
            return GetAllUsersForMappedRoles(new[] { roleId }, shouldIncludeLdapMaps);
        }

        /// <summary>
        /// Gets the directory users that are members of a group mapped to one of <paramref name="roleIds"/> (to any role when null).
        /// With <paramref name="shouldIncludeLdapMaps"/> the users carry the ids of the roles and medical groups their groups map to.
        /// </summary>
        public LdapUserInfo[] GetAllUsersForMappedRoles(int[] roleIds, bool shouldIncludeLdapMaps = false)
        {
            Logging.Default.Verbose("Reading LDAP users with mapped roles.");
            var result = new List<LdapUserInfo>();
            foreach (var directory in GetAllLdapDirectories())
            {
                var users = ReadUsers(directory, GetDirectoryPassword(directory.ID), null);
                foreach (var user in users)
                {
                    if (user.RoleIds.Length == 0 || (roleIds != null && !user.RoleIds.Intersect(roleIds).Any()))
                        continue;
                    if (!shouldIncludeLdapMaps)
                    {
                        user.RoleIds = Array.Empty<int>();
                        user.MedicalGroupIds = Array.Empty<int>();
                    }
                    result.Add(user);
                }
            }
            return result.ToArray();
        }

        public LdapUserInfo GetUserByUserAccountName(string userAccountName)
        {
            foreach (var directory in GetAllLdapDirectories())
            {
                var user = ReadUsers(directory, GetDirectoryPassword(directory.ID), userAccountName).FirstOrDefault();
                if (user != null)
                    return user;
            }
            return null;
        }

        public Task<LdapUserInfo> GetUserByUserAccountNameAsync(string userAccountName)
        {
            return Task.Run(() => GetUserByUserAccountName(userAccountName));
        }

        /// <summary>
        /// Checks the password (UTF-16 bytes in <paramref name="evidence"/>) of a directory user: the user is looked up by account name
        /// in the directories (those whose root DN gives <paramref name="domain"/>, when given) and the password is checked by binding as the user.
        /// </summary>
        /// <returns>True when the directory accepted the password; false when the user was not found or the password was refused.</returns>
        public bool AuthenticateUser(string userName, string domain, byte[] evidence)
        {
            var password = Encoding.Unicode.GetString(evidence ?? Array.Empty<byte>());
            if (String.IsNullOrEmpty(password))
                return false;

            foreach (var directory in GetAllLdapDirectories())
            {
                if (!String.IsNullOrWhiteSpace(domain) && !String.Equals(directory.GetDomainFromRootDN(), domain, StringComparison.OrdinalIgnoreCase))
                    continue;

                string userDN;
                using (var connection = Connect(directory, GetDirectoryPassword(directory.ID)))
                {
                    var filter = $"(&{UserFilter(directory)}({directory.UserAccountNameAttribute}={EscapeFilterValue(userName)}))";
                    var request = new SearchRequest(UserSearchBase(directory), filter, ParseScope(directory.UserScope), UserDNAttribute(directory) ?? "1.1");
                    var entry = ((SearchResponse)connection.SendRequest(request)).Entries.Cast<SearchResultEntry>().FirstOrDefault();
                    if (entry == null)
                        continue;
                    userDN = GetString(entry, UserDNAttribute(directory)) ?? entry.DistinguishedName;
                }

                try
                {
                    using (Connect(directory, userDN, password))
                    {
                        Logging.Default.Verbose("LDAP user authenticated.", userName, directory.DisplayName);
                        return true;
                    }
                }
                catch (LdapException ex) when (ex.ErrorCode == 49)
                {
                    Logging.Default.Verbose("LDAP directory refused the user's password.", userName, directory.DisplayName);
                    return false;
                }
            }

            Logging.Default.Verbose("User not found in the LDAP directories.", userName, domain);
            return false;
        }

        public Task<bool> AuthenticateUserAsync(string userName, string domain, byte[] evidence)
        {
            return Task.Run(() => AuthenticateUser(userName, domain, evidence));
        }

        /// <summary>
        /// Turns the existing users that are found in a directory with mapped roles, and are not LDAP users yet, into LDAP users.
        /// </summary>
        /// <returns>The number of users changed.</returns>
        public int MigrateUsersToLdap()
        {
            var ldapUsers = GetUsersWithMappedRoles(true);
            var existingUsers = UserDataProvider.Current.GetUsersByUsernames(new HashSet<string>(ldapUsers.Select(u => u.UserName)));
            int migrated = 0;
            foreach (var user in existingUsers.Where(u => !u.IsLdapUser))
            {
                var ldapUser = ldapUsers.First(lu => lu.UserName.Equals(user.UserName, StringComparison.OrdinalIgnoreCase));
                user.IsLdapUser = true;
                user.UseADAuthentication = true;
                user.Domain = ldapUser.DomainName;
                UserDataProvider.Current.SaveUser(user, false);
                Logging.Default.Audit("User Migrated To LDAP", $"User {user.UserName} now authenticates against LDAP domain {ldapUser.DomainName}.", user.UserName);
                migrated++;
            }
            return migrated;
        }

        #endregion

        #region Private

        private static LdapDirectoryInfo GetDirectory(int id)
        {
            using var context = new InternalSecurityReadOnlyContext();
            var directory = context.LdapDirectories.SingleOrDefault(d => d.ID == id).ToLdapDirectoryInfo();
            if (directory == null)
                throw new ArgumentException($"Unrecognized LDAP directory ID {id}.");
            return directory;
        }

        /// <summary>
        /// Reads and decrypts the stored bind password of a directory; null when none is stored.
        /// </summary>
        private static string GetDirectoryPassword(int id)
        {
            using var context = new InternalSecurityReadOnlyContext();
            var stored = context.LdapDirectoryPasswordEntities.SingleOrDefault(p => p.ID == id);
            if (stored == null || stored.Password == null)
                return null;
            var format = int.TryParse(stored.EncryptionFormat, out var f) ? f : _PasswordFormat;
            var salt = String.IsNullOrEmpty(stored.Salt) ? null : Encryption.StringToByte(stored.Salt);
            return new EncodingHelper(SecuritySettingsProvider.Current).UnEncodeData(stored.Password, format, salt);
        }

        private static string DecryptPassword(string encryptedPassword)
        {
            return String.IsNullOrEmpty(encryptedPassword) ? encryptedPassword : CryptoHelper.Decrypt(encryptedPassword);
        }

        private static bool TestConnection(string encryptedString, LdapDirectoryInfo directory, bool secondary)
        {
            // Without a password, the stored password of a saved directory is used.
            var password = String.IsNullOrEmpty(encryptedString) && directory.ID > 0 ? GetDirectoryPassword(directory.ID) : DecryptPassword(encryptedString);
            try
            {
                using (Connect(directory, secondary, directory.UserDN, password))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logging.Default.Verbose("LDAP connection test failed.", directory.DisplayName, secondary ? directory.SecondaryServerAddress : directory.ServerAddress, ex);
                return false;
            }
        }

        /// <summary>
        /// Binds to the directory with its configured account; the secondary server is used when the primary cannot be reached.
        /// </summary>
        private static LdapConnection Connect(LdapDirectoryInfo directory, string password)
        {
            return Connect(directory, directory.UserDN, password);
        }

        private static LdapConnection Connect(LdapDirectoryInfo directory, string userDN, string password)
        {
            try
            {
                return Connect(directory, false, userDN, password);
            }
            catch (LdapException ex) when (ex.ErrorCode == 81 && !String.IsNullOrWhiteSpace(directory.SecondaryServerAddress))
            {
                Logging.Default.Warning($"The LDAP server {directory.ServerAddress} of {directory.DisplayName} is unavailable; using {directory.SecondaryServerAddress}.");
                return Connect(directory, true, userDN, password);
            }
        }

        private static LdapConnection Connect(LdapDirectoryInfo directory, bool secondary, string userDN, string password)
        {
            var server = secondary ? directory.SecondaryServerAddress : directory.ServerAddress;
            var portText = secondary ? directory.SecondaryServerPort : directory.ServerPort;
            var port = int.TryParse(portText, out var p) ? p : (directory.UseSsl ? _DefaultSslPort : _DefaultPort);

            var connection = new LdapConnection(new LdapDirectoryIdentifier(server, port), new NetworkCredential(userDN, password), (AuthType)directory.AuthenticationType);
            try
            {
                connection.SessionOptions.ProtocolVersion = 3;
                connection.SessionOptions.SecureSocketLayer = directory.UseSsl;
                connection.Bind();
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        private static SearchResponse Search(LdapDirectoryInfo directory, string password, SearchRequest request, string commonNameFilter)
        {
            if (!String.IsNullOrWhiteSpace(commonNameFilter))
                request.Filter = $"(&{ToFilter(request.Filter as string)}(cn={EscapeFilterValue(commonNameFilter).Replace("\\2a", "*")}))";
            using (var connection = Connect(directory, password))
            {
                return (SearchResponse)connection.SendRequest(request);
            }
        }

        private static List<LdapGroupDNInfo> GetGroups(LdapDirectoryInfo directory, string password, string baseDN, SearchScope scope, string filter)
        {
            using (var connection = Connect(directory, password))
            {
                return ReadGroups(connection, directory, baseDN, scope, filter)
                    .Select(g => new LdapGroupDNInfo { ID = g.Value, GroupDN = g.Key })
                    .ToList();
            }
        }

        /// <summary>
        /// Reads the groups of a directory: distinguished name to <see cref="LdapDirectoryInfo.GroupUidAttribute"/> value.
        /// </summary>
        private static Dictionary<string, Guid> ReadGroups(LdapConnection connection, LdapDirectoryInfo directory, string baseDN, SearchScope scope, string filter)
        {
            var groupFilter = GroupFilter(directory);
            if (!String.IsNullOrWhiteSpace(filter))
                groupFilter = $"(&{groupFilter}{(filter.TrimStart().StartsWith("(") ? filter : $"(cn=*{EscapeFilterValue(filter)}*)")})";
            var request = new SearchRequest(baseDN, groupFilter, scope, directory.GroupUidAttribute);
            var response = (SearchResponse)connection.SendRequest(request);

            var groups = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            foreach (SearchResultEntry entry in response.Entries)
            {
                var id = GetGuid(entry, directory.GroupUidAttribute);
                if (id.HasValue)
                    groups[entry.DistinguishedName] = id.Value;
            }
            return groups;
        }

        /// <summary>
        /// Reads the users of a directory (only <paramref name="userAccountName"/> when given), with the roles and medical groups their groups map to.
        /// </summary>
        private static List<LdapUserInfo> ReadUsers(LdapDirectoryInfo directory, string password, string userAccountName)
        {
            Dictionary<Guid, int[]> roleMaps, medicalGroupMaps;
            using (var context = new InternalSecurityReadOnlyContext())
            {
                roleMaps = context.RoleToLdapMaps.Where(m => m.LdapDirectoryID == directory.ID).ToArray()
                    .GroupBy(m => m.ObjectGuid).ToDictionary(g => g.Key, g => g.Select(m => m.RoleID).ToArray());
                medicalGroupMaps = context.MedicalGroupToLdapMaps.Where(m => m.LdapDirectoryId == directory.ID).ToArray()
                    .GroupBy(m => m.ObjectGuid).ToDictionary(g => g.Key, g => g.Select(m => m.MedicalGroupId).ToArray());
            }

            var domain = directory.GetDomainFromRootDN();
            var users = new List<LdapUserInfo>();
            using (var connection = Connect(directory, password))
            {
                var groups = ReadGroups(connection, directory, directory.BaseSearchDN, ParseScope(directory.GroupScope), null);

                var filter = String.IsNullOrEmpty(userAccountName)
                    ? $"(&{UserFilter(directory)}({directory.UserAccountNameAttribute}=*))"
                    : $"(&{UserFilter(directory)}({directory.UserAccountNameAttribute}={EscapeFilterValue(userAccountName)}))";
                var attributes = directory.GetUserAttributes().Where(a => !String.IsNullOrWhiteSpace(a)).ToArray();
                var request = new SearchRequest(UserSearchBase(directory), filter, ParseScope(directory.UserScope), attributes);
                var response = (SearchResponse)connection.SendRequest(request);

                foreach (SearchResultEntry entry in response.Entries)
                {
                    var userName = GetString(entry, directory.UserAccountNameAttribute);
                    if (String.IsNullOrWhiteSpace(userName))
                        continue;

                    var groupIds = GetStrings(entry, directory.UserGroupMembershipAttribute)
                        .Where(groups.ContainsKey).Select(dn => groups[dn]).ToArray();
                    SplitName(GetString(entry, directory.UserNameAttribute), out var firstName, out var lastName);
                    users.Add(new LdapUserInfo
                    {
                        UserName = userName,
                        FirstName = firstName,
                        LastName = lastName,
                        OfficePhone = GetString(entry, directory.UserBusinessphoneAttribute),
                        Email = GetString(entry, directory.UserEmailAttribute),
                        DomainName = domain,
                        RoleIds = groupIds.Where(roleMaps.ContainsKey).SelectMany(id => roleMaps[id]).Distinct().ToArray(),
                        MedicalGroupIds = groupIds.Where(medicalGroupMaps.ContainsKey).SelectMany(id => medicalGroupMaps[id]).Distinct().ToArray()
                    });
                }
            }
            return users;
        }

        private static string UserSearchBase(LdapDirectoryInfo directory)
        {
            return String.IsNullOrWhiteSpace(directory.UserBaseSearchDN) ? directory.BaseSearchDN : directory.UserBaseSearchDN;
        }

        private static string UserDNAttribute(LdapDirectoryInfo directory)
        {
            return String.IsNullOrWhiteSpace(directory.UserDistinguishedNameAttribute) ? null : directory.UserDistinguishedNameAttribute;
        }

        /// <summary>
        /// The group object classes (separated by commas or semicolons) as a filter, e.g. "(|(objectClass=group)(objectClass=groupOfNames))".
        /// </summary>
        private static string GroupFilter(LdapDirectoryInfo directory)
        {
            var classes = GroupObjectClasses(directory);
            if (classes.Length == 0)
                return "(objectClass=group)";
            return classes.Length == 1 ? $"(objectClass={classes[0]})" : "(|" + String.Concat(classes.Select(c => $"(objectClass={c})")) + ")";
        }

        /// <summary>
        /// Users are the entries that are not groups.
        /// </summary>
        private static string UserFilter(LdapDirectoryInfo directory)
        {
            var classes = GroupObjectClasses(directory);
            return classes.Length == 0 ? "(objectClass=*)" : "(&" + String.Concat(classes.Select(c => $"(!(objectClass={c}))")) + ")";
        }

        private static string[] GroupObjectClasses(LdapDirectoryInfo directory)
        {
            return (directory.GroupObjectClasses ?? String.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Trim()).Where(c => c.Length > 0).ToArray();
        }

        private static SearchScope ParseScope(string scope)
        {
            return Enum.TryParse(scope, true, out SearchScope value) ? value : SearchScope.Subtree;
        }

        private static string ToFilter(string filter)
        {
            if (String.IsNullOrWhiteSpace(filter))
                return "(objectClass=*)";
            return filter.TrimStart().StartsWith("(") ? filter : $"({filter})";
        }

        /// <summary>
        /// Escapes a value for an LDAP filter (RFC 4515).
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            var builder = new StringBuilder();
            foreach (var c in value ?? String.Empty)
            {
                switch (c)
                {
                    case '\\': builder.Append("\\5c"); break;
                    case '*': builder.Append("\\2a"); break;
                    case '(': builder.Append("\\28"); break;
                    case ')': builder.Append("\\29"); break;
                    case '\0': builder.Append("\\00"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        private static string GetString(SearchResultEntry entry, string attribute)
        {
            return GetStrings(entry, attribute).FirstOrDefault();
        }

        private static string[] GetStrings(SearchResultEntry entry, string attribute)
        {
            if (String.IsNullOrWhiteSpace(attribute) || !entry.Attributes.Contains(attribute))
                return Array.Empty<string>();
            return (string[])entry.Attributes[attribute].GetValues(typeof(string));
        }

        /// <summary>
        /// Reads a group id: a 16-byte binary value (objectGUID) or a GUID string (entryUUID).
        /// </summary>
        private static Guid? GetGuid(SearchResultEntry entry, string attribute)
        {
            if (String.IsNullOrWhiteSpace(attribute) || !entry.Attributes.Contains(attribute))
                return null;
            var value = ((byte[][])entry.Attributes[attribute].GetValues(typeof(byte[]))).FirstOrDefault();
            if (value == null)
                return null;
            if (value.Length == 16)
                return new Guid(value);
            return Guid.TryParse(Encoding.UTF8.GetString(value), out var id) ? id : (Guid?)null;
        }

        /// <summary>
        /// Splits a full name, "Last, First" or "First Last", into first and last name.
        /// </summary>
        private static void SplitName(string fullName, out string firstName, out string lastName)
        {
            firstName = null;
            lastName = null;
            if (String.IsNullOrWhiteSpace(fullName))
                return;
            fullName = fullName.Trim();
            var comma = fullName.IndexOf(',');
            if (comma > 0)
            {
                lastName = fullName.Substring(0, comma).Trim();
                firstName = fullName.Substring(comma + 1).Trim();
                return;
            }
            var space = fullName.LastIndexOf(' ');
            if (space > 0)
            {
                firstName = fullName.Substring(0, space).Trim();
                lastName = fullName.Substring(space + 1).Trim();
                return;
            }
            lastName = fullName;
        }

        #endregion
    }
}
