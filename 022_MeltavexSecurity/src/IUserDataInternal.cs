using System;
using System.Collections.Generic;

namespace Meltavex.Security
{
    /// <summary>
    /// Members named Unrestricted skip medical-group and authorization filtering and are meant only
    /// for system callers, not general permission management.
    /// </summary>
    public interface IUserDataInternal : IUserData, IUserMedicalGroups, IUserRoles, IUserProducts, IUserProfiles, IUserAliases,
        IUserCombined
    {
        event EventHandler<UserCreatedEventArgs> UserCreated;

        MedicalGroupRestrictions GetMedicalGroupRestrictions(int userID);
        /// <summary>
        /// Seven string parameters come before the two flags. Swapping any two strings still
        /// compiles, so pass them by name.
        /// </summary>
        UserInfo CreateUser(string userName, string firstName, string lastName, string homePhone, string workPhone, string domain, string email, bool useADAuthentication, bool vendor_use_only);
        UserRestrictionsAndMedicalGroups GetUserMedicalGroupsAndRestrictions(int userID);
        UserSessionData GetSessionDataFromTicket(Guid authenticationTicket);
        RoleInfo[] GetAllRoles(int userID);
        System.Threading.Tasks.Task<RoleInfo[]> GetAllRolesAsync(int userID);
        RoleInfo[] GetAllRoles(int userID, int productID);

        /// <summary>
        /// Gets users unrestricted by medical groups and authorization. Should only be called by system applications and
        /// associated users, not for generic user permission management.
        /// </summary>
        /// <param name="filter">If provided, filters the list of users with its contents.</param>
        UserInfo[] GetUsersUnrestricted(UserFilter filter);

        /// <summary>
        /// Gets all users in the users table with their medical groups. Should only be called by system applications and
        /// associated users, not for generic user permission management.
        /// </summary>
        UserDetailInfo[] GetProductUsersDetailsUnrestricted();

        /// <summary>
        /// Gets users unrestricted by medical groups and authorization. Returns all users in the role group. Should only be called by system applications and
        /// associated users, not for generic user permission management.
        /// </summary>
        /// <param name="roleGroup">Role group to retrieve users from.</param>
        UserInfo[] GetUsersByRoleGroupUnrestricted(string roleGroup);

        /// <summary>
        /// Determines if the user is in the specified role and produdct. Supports hierarchy, meaning that the user may not be directly added to the role, however
        /// they will be treated as if they are in the role if a parent role is included.
        /// </summary>
        /// <param name="userID">User ID</param>
        /// <param name="roleName">Role name</param>
        /// <param name="productID">Product ID</param>
        bool IsUserInRole(int userID, string roleName, int productID);

        /// <summary>
        /// securityID and OID are different identifiers that are both passed as strings, so use
        /// GetUserByOIDAsync for OID lookups.
        /// </summary>
        UserInfo GetUser(string securityID);
        System.Threading.Tasks.Task<UserInfo> GetUserAsync(string securityID);
        
        /// <summary>
        /// Retrieves user via OID.
        /// </summary>
        /// <param name="oid">The OID of user.</param>
        /// <returns>User info.</returns>
        System.Threading.Tasks.Task<UserInfo> GetUserByOIDAsync(string oid);
        
        UserInfo SaveUser(UserInfo userData, bool assignNewUserToMedicalGroups);
        System.Threading.Tasks.Task<UserInfo> SaveUserAsync(UserInfo userData, bool assignNewUserToMedicalGroups);
        UserInfo GetCurrentUser();
        
        void ReserveUserForVendorUse(int userID);

        /// <summary>
        /// Creates a new LDAP User to be added to the system.
        /// </summary>
        /// <param name="ldapUserInfo">LDAP User to be created.</param>
        /// <param name="shouldAuthorize">Should the user be authorized immediately.</param>
        /// <param name="shouldNotify">Should the user be notified that they've been registered.</param>
        /// <returns>User Info.</returns>
        UserInfo CreateLdapUser(LdapUserInfo ldapUserInfo, bool shouldAuthorize, bool shouldNotify);

        /// <summary>
        /// Creates a new verified user in the database.
        /// </summary>
        /// <param name="userName">Username.</param>
        /// <param name="firstName">First name.</param>
        /// <param name="lastName">Last name.</param>
        /// <param name="oid">OID of the verified user.</param>
        /// <returns>A new created user with <seealso cref="UserInfo"/>.</returns>
        System.Threading.Tasks.Task<UserInfo> CreateVerifiedUserAsync(string userName, string firstName, string lastName, string oid);

        /// <summary>
        /// Updates the verified user roles in the database.
        /// </summary>
        /// <param name="userId">The existing user id in the database.</param>
        /// <param name="newRoles">Roles to add.</param>
        /// <param name="rolesToRemove">Roles to remove.</param>
        System.Threading.Tasks.Task UpdateVerifiedUserRolesAsync(int userId, IEnumerable<RoleInfo> newRoles, IEnumerable<RoleInfo> rolesToRemove);

        /// <summary>
        /// Gets all user information using a list of usernames. Will return null if none of the usernames exist.
        /// </summary>
        /// <param name="usernamesHashSet">The list of usernames to retrieve.</param>
        /// <returns>A collection of user information for system user management.</returns>
        UserInfo[] GetUsersByUsernames(HashSet<string> usernamesHashSet);
    }
}
