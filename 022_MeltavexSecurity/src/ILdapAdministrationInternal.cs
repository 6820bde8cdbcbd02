using System.DirectoryServices.Protocols;
using Meltavex.Security.Data;

namespace Meltavex.Security
{
    public interface ILdapAdministrationInternal : ILdapAdministration
    {
        /// <summary>
        /// Gets the LdapUser object. If not found, returns null.
        /// </summary>
        /// <param name="userAccountName">UserAccountName</param>
        /// <returns>The LdapUser object.</returns>
        LdapUserInfo GetUserByUserAccountName(string userAccountName);
        /// <summary>
        /// This is the async twin, so it also returns null when the account name is not found.
        /// </summary>
        System.Threading.Tasks.Task<LdapUserInfo> GetUserByUserAccountNameAsync(string userAccountName);

        /// <summary>
        /// Authenticates a LDAP user with the specified evidence.
        /// </summary>
        /// <param name="userName">User Name.</param>
        /// <param name="domain">Domain.</param>
        /// <param name="evidence">Evidence to authenticate the user.</param>
        /// <returns>True if the user is authorized, false if not.</returns>
        bool AuthenticateUser(string userName, string domain, byte[] evidence);
        /// <summary>
        /// This is the async twin of AuthenticateUser and takes the same evidence bytes.
        /// </summary>
        System.Threading.Tasks.Task<bool> AuthenticateUserAsync(string userName, string domain, byte[] evidence);

        /// <summary>
        /// Gets all of the users in a mapped role.
        /// </summary>
        /// <param name="roleId">Role ID.</param>
        /// <param name="shouldIncludeLdapMaps">Optional. If set to true, each user will have their mapped roles populated.</param>
        LdapUserInfo[] GetAllUsersForMappedRole(int roleId, bool shouldIncludeLdapMaps = false);

        /// <summary>
        /// Gets all of the users in any of the listed mapped roles.
        /// </summary>
        /// <param name="roleIds">Role IDs.</param>
        /// <param name="shouldIncludeLdapMaps">Optional. If set to true, each user will have their mapped roles populated.</param>
        LdapUserInfo[] GetAllUsersForMappedRoles(int[] roleIds, bool shouldIncludeLdapMaps = false);
    }
}
