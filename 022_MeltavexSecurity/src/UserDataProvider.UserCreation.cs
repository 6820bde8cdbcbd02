/*
 * Creates user accounts in the security store and looks one up by security ID. LDAP users and
 * verified users (matched by user name and OID) are each built as a UserInfo with UserID 0 and
 * passed to SaveUserAsync without medical-group assignment. LDAP creation runs under a
 * process-wide lock. On request, it authorizes the new user for each product linked to the
 * supplied role IDs and raises the user-created event. The IUserDataInternal members forward to
 * private methods, and a helper copies the active user's medical-group memberships onto a newly
 * created account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Meltavex.BackgroundJobs;
using Meltavex.Configuration;
using Meltavex.Instrumentation;
using Meltavex.Security.Data.Internal;
using Meltavex.Utilities.Cryptography;
using Meltavex.Utilities.Extensions;

namespace Meltavex.Security
{
    /// <summary>
    ///  Implementation of <see cref="IUserDataInternal" />, the interface for creating, altering, and deleting users
    /// </summary>
    public partial class UserDataProvider : IUserDataInternal, IUserData, IUserMedicalGroups, IUserRoles, IUserProducts, IUserProfiles, IUserAliases, IUserCombined
    {
        #region Properties

        /// <summary>
        /// Shared default instance; it is a public static field that is not readonly, so
        /// reassigning it changes the provider for every caller in the process.
        /// </summary>
        public static IUserDataInternal Current = new UserDataProvider();
        /// <summary>
        /// Process-wide switch; because it is a mutable static, setting it affects every caller at
        /// once.
        /// </summary>
        public static bool PreventFilteringByCurrentUserMedicalGroups = false;

        #endregion

        #region Private Properties

        /// <summary>
        /// Serializes CreateLdapUser across all instances in this process, so the existence check
        /// and the insert for one user name cannot interleave; it has no effect on other processes.
        /// </summary>
        private static readonly object _LdapUsersLock = new object();

        #endregion

        #region Explicit Interface Implementation

        /// <summary>
        /// The explicit members only forward; ConfigureAwait(false) keeps the continuation off any
        /// captured synchronization context.
        /// </summary>
        async Task<UserInfo> IUserDataInternal.SaveUserAsync(UserInfo userData, bool assignNewUserToMedicalGroups)
            => await SaveUserAsync(userData, assignNewUserToMedicalGroups).ConfigureAwait(false);

        UserInfo IUserDataInternal.CreateLdapUser(LdapUserInfo ldapUserInfo, bool shouldAuthorize, bool shouldNotify)
            => CreateLdapUser(ldapUserInfo, shouldAuthorize, shouldNotify);

        async Task<UserInfo> IUserDataInternal.CreateVerifiedUserAsync(string userName, string firstName, string lastName, string oid)
            => await CreateVerifiedUserAsync(userName, firstName, lastName, oid).ConfigureAwait(false);

        UserInfo[] IUserDataInternal.GetUsersByUsernames(HashSet<string> usernamesHashSet)
            => GetUsersByUsernames(usernamesHashSet);

        void IUserDataInternal.ReserveUserForVendorUse(int userID)
            => ReserveUserForVendorUse(userID);

        UserInfo IUserDataInternal.GetCurrentUser()
            => GetCurrentUser();

        #endregion

        #region Private Methods

        /// <summary>
        /// Runs synchronously despite being async, since nothing inside is awaited. It returns null
        /// when no row has this security ID, and SingleOrDefault throws when more than one row
        /// does.
        /// </summary>
        private async Task<UserInfo> GetUserAsync(string securityID)
        {
            try
            {
                // The read-only context is disposed when the try block exits, including when the
                // query throws.
                using var securityDbContext = new InternalSecurityReadOnlyContext();

                // The projection fills only ID, names, phones and email; every other UserInfo
                // field keeps its default.
                return (from u in securityDbContext.Users
                        where u.SecurityID == securityID
                        select new UserInfo
                        {
                            UserID = u.UserID,
                            UserName = u.UserName,
                            FirstName = u.FirstName,
                            LastName = u.LastName,
                            WorkPhone = u.WorkPhone,
                            HomePhone = u.HomePhone,
                            Email = u.Email,
                        }).SingleOrDefault();
            }
            catch (Exception ex)
            {
                Logging.Default.Error("Multiple threads were prevented from accessing the database synchronously. - " + ex.Message);
                // A bare throw rethrows the original exception with its stack trace after logging.
                throw;
            }
        }

        /// <summary>
        /// Returns null when the user name already exists or when the save yields null. FirstName
        /// falls back to the user name, and LastName and Domain fall back to _DefaultLDAPDomain.
        /// For example, user name "jdoe" with blank names gets FirstName "jdoe".
        /// </summary>
        private UserInfo CreateLdapUser(LdapUserInfo ldapUserInfo, bool shouldAuthorize, bool shouldNotify)
        {
            UserInfo userInfo = null;

            try
            {
                lock (_LdapUsersLock)
                {
                    // The same context serves the existence check, the role query and every
                    // AuthorizeUserAsync call.
                    using (var securityContext = new InternalSecurityContext())
                    {
                        //Check if this user is already in the database
                        var userCount = securityContext.Users.Where(u => u.UserName == ldapUserInfo.UserName).Any();

                        // doesn't exist yet - create the new user
                        // check the database once more to function as a last-ditch effort to prevent duplicate usernames
                        if (!userCount)
                        {
                            // UserID 0 marks a new account.
                            var userData = new UserInfo
                            {
                                UserID = 0,
                                UserName = ldapUserInfo.UserName,
                                FirstName = string.IsNullOrWhiteSpace(ldapUserInfo.FirstName) ? ldapUserInfo.UserName : ldapUserInfo.FirstName,
                                LastName = string.IsNullOrWhiteSpace(ldapUserInfo.LastName) ? _DefaultLDAPDomain : ldapUserInfo.LastName,
                                HomePhone = ldapUserInfo.HomePhone,
                                WorkPhone = ldapUserInfo.OfficePhone,
                                Domain = string.IsNullOrWhiteSpace(ldapUserInfo.DomainName) ? _DefaultLDAPDomain : ldapUserInfo.DomainName,
                                Email = ldapUserInfo.Email,
                                UseADAuthentication = true,
                                IsLdapUser = true,
                                AccountType = AccountTypes.GeneralUser.ToString()
                            };

                            // Blocks on the save because C# forbids await inside a lock statement.
                            // GetAwaiter().GetResult() surfaces the exception itself rather than
                            // an AggregateException.
                            userInfo = SaveUserAsync(userData, false).ConfigureAwait(false).GetAwaiter().GetResult();

                            // A null save result skips both authorization and notification.
                            if (userInfo != null)
                            {
                                // Products come from the role IDs. For example, roles 3 and 5 both
                                // in product 10 collapse through Distinct to [10], so
                                // AuthorizeUserAsync runs once.
                                if (shouldAuthorize)
                                {
                                    // get all the product IDs for every role attached to this user
                                    int[] assignedProducts = securityContext.Roles
                                        .Where(r => ldapUserInfo.RoleIds.Contains(r.RoleID))
                                        .Select(r => r.ProductID)
                                        .Distinct()
                                        .ToArray();

                                    // Authorizations run one after another, each blocking until
                                    // done, all inside the lock.
                                    foreach (int productId in assignedProducts)
                                    {
                                        // set user up with one seat in every available product
                                        AuthorizeUserAsync(userInfo.UserID, true, productId, securityContext).ConfigureAwait(false).GetAwaiter().GetResult();
                                    }
                                }

                                // The event carries the saved UserInfo and the caller's role IDs,
                                // and it is raised while _LdapUsersLock is still held.
                                if (shouldNotify)
                                {
                                    // notify other applications that we have performed a user creation - do this before we close the connection
                                    OnUserCreated(new UserCreatedEventArgs(userInfo, ldapUserInfo.RoleIds));
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged at Verbose level and rethrown, so the caller gets the
                // exception rather than a null user.
                Logging.Default.Verbose("Multiple threads were prevented from accessing the database synchronously. -  " + ex.Message);
                throw;
            }

            return userInfo;
        }

        /// <summary>
        /// Takes no lock. The duplicate check requires both name and OID to match, so an existing
        /// user with the same name but a different OID does not block creation. Returns null when a
        /// match exists.
        /// </summary>
        private async Task<UserInfo> CreateVerifiedUserAsync(string userName, string firstName, string lastName, string oid)
        {
            UserInfo userInfo = null;

            try
            {
                using (var securityContext = new InternalSecurityContext())
                {
                    //Check if this user is already in the database
                    if (!securityContext.Users.Any(u => u.UserName == userName && u.OID == oid))
                    {
                        //creating the new user

                        //check the database once more to function as a last-ditch effort to prevent duplicate usernames
                        var userData = new UserInfo
                        {
                            UserID = 0,
                            UserName = userName,
                            FirstName = firstName,
                            LastName = lastName,
                            HomePhone = null,
                            WorkPhone = null,
                            Domain = null,
                            Email = null,
                            UseADAuthentication = false,
                            IsLdapUser = false,
                            IsVisible = false,
                            OID = oid,
                            AccountType = AccountTypes.Verified.ToString()
                        };

                        // Awaited directly, since no lock surrounds this path.
                        userInfo = await SaveUserAsync(userData, false).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Default.Verbose("Multiple threads were prevented from accessing the database synchronously. -  " + ex.Message);
                throw;
            }

            return userInfo;
        }
        /// <summary>
        /// Acts only when filtering by the current user's medical groups is on and userID is 0, the
        /// new-account marker. userInfo must carry the saved account's real ID.
        /// </summary>
        private async Task AddNewUserToCurrentUserMedicalGroupsAsync(int userID, UserInfo userInfo)
        {
            if (await UserDataProvider.ShouldFilterByCurrentUserMedicalGroupsAsync().ConfigureAwait(false) && userID == 0)
            {
                int[] medicalGroups;

                using (var securityContext = new InternalSecurityContext())
                {
                    // ToArrayAsync materializes the active user's group IDs so the context can be
                    // disposed before the membership writes.
                    medicalGroups = await (from umg in securityContext.UsersInMedicalGroups
                                           where umg.UserID == AuthenticationSessionProvider.Current.GetActiveUsersID()
                                           select umg.MedicalGroupID).ToArrayAsync().ConfigureAwait(false);
                }

                // If the active user belongs to groups 4 and 9, the new user is added to both,
                // with one call per group.
                foreach (int medicalGroup in medicalGroups)
                {
                    // Uses userInfo.UserID, because userID is 0 on this path; the cast throws if
                    // MedicalGroupDataProvider.Current does not implement IMedicalGroupMembership.
                    await ((IMedicalGroupMembership)MedicalGroupDataProvider.Current).AddUserToMedicalGroupAsync(medicalGroup, userInfo.UserID).ConfigureAwait(false);
                }
            }
        }

        #endregion
    }
}
