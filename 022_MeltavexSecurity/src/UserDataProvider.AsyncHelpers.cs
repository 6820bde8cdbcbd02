/*
 * Reads and updates user security records asynchronously. Every method opens its own database
 * context and disposes it before returning, so the methods share no state and can be called in any
 * order. The two user lookups build the same UserInfo projection but use different contexts: OID
 * lookup uses the writable InternalSecurityContext, and user ID lookup uses the read-only one.
 * SetUserRolesAsync removes roles, then adds roles, then writes an audit entry. Product membership
 * checks first turn a product name into an ID through ProductDataProvider.Current and only then
 * query memberships.
 */
namespace Meltavex.Security
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading.Tasks;
    using System.Transactions;
    using Meltavex.Instrumentation;
    using static Instrumentation.Logging;
    using Microsoft.EntityFrameworkCore;
    using Meltavex.HealthInformation.Data;
    using Meltavex.Security.Data;
    using Meltavex.Security.Data.Internal;
    using Meltavex.Utilities.Extensions;

    public partial class UserDataProvider : IUserDataInternal, IUserData, IUserMedicalGroups, IUserRoles, IUserProducts, IUserProfiles, IUserAliases, IUserCombined
    {
        #region IUserData Members

        /// <summary>
        ///     Gets information about the user based on their Object Identifier (OID).
        /// </summary>
        /// <param name="oid">The OID for the lookup.</param>
        /// <returns>Security information for the user.</returns>
        /// <exception cref="ArgumentNullException">if <paramref name="oid" /> is null.</exception>
        public async Task<UserInfo> GetUserByOIDAsync(string oid)
        {
            // Verify the values received.
            if (string.IsNullOrEmpty(oid))
            {
                // An empty string also lands here, so callers see ArgumentNullException rather
                // than ArgumentException for "".
                throw new ArgumentNullException(nameof(oid));
            }

            // The return below awaits inside the using block, so the query finishes before the
            // context is disposed asynchronously.
            await using (var context = new InternalSecurityContext())
            {
                // Select runs inside the query, so only the mapped columns are fetched.
                // SingleOrDefaultAsync returns null when no user has this OID and throws
                // InvalidOperationException if more than one does.
                return await context.Users.Where(u => u.OID == oid)
                                    .Select(
                                         u => new UserInfo
                                              {
                                                  AccountIsLocked = u.AccountIsLocked,
                                                  AllowAutoLogin = u.AllowAutoLogin,
                                                  Anonymous = u.Anonymous,
                                                  CreatedOnDate = u.CreatedOnDate,
                                                  Domain = u.Domain,
                                                  Email = u.Email,
                                                  FirstName = u.FirstName,
                                                  HomePhone = u.HomePhone,
                                                  IsVisible = u.IsVisible,
                                                  LastLoginDate = u.LastLoginDate,
                                                  LastName = u.LastName,
                                                  LastPasswordChangedDate = u.LastPasswordChangedDate,
                                                  NonHumanAccount = u.NonHumanAccount,
                                                  PasswordRequiresChange = u.PasswordRequiresChange,
                                                  UseADAuthentication = u.UseADAuthentication,
                                                  UserID = u.UserID,
                                                  UserName = u.UserName,
                                                  WorkPhone = u.WorkPhone,
                                                  IsVendor = u.IsVendor,
                                                  IsLdapUser = u.IsLDAPUser,
                                                  OID = u.OID,
                                                  AccountType = u.AccountType
                                              }
                                     )
                                    .SingleOrDefaultAsync()
                                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        ///     Gets information about the user based on their user ID.
        /// </summary>
        /// <param name="userID">The user ID for the lookup.</param>
        /// <returns>Security information for the user.</returns>
        public async Task<UserInfo> GetUserByUserIDAsync(int userID)
        {
            // Unlike the OID lookup, this read goes through the read-only context.
            await using (var context = new InternalSecurityReadOnlyContext())
            {
                // Same projection as the OID lookup, so a field added to UserInfo must be mapped
                // in both places. Returns null when no user has this ID.
                return await context.Users.Where(u => u.UserID == userID)
                                    .Select(
                                         u => new UserInfo
                                              {
                                                  AccountIsLocked = u.AccountIsLocked,
                                                  AllowAutoLogin = u.AllowAutoLogin,
                                                  Anonymous = u.Anonymous,
                                                  CreatedOnDate = u.CreatedOnDate,
                                                  Domain = u.Domain,
                                                  Email = u.Email,
                                                  FirstName = u.FirstName,
                                                  HomePhone = u.HomePhone,
                                                  IsVisible = u.IsVisible,
                                                  LastLoginDate = u.LastLoginDate,
                                                  LastName = u.LastName,
                                                  LastPasswordChangedDate = u.LastPasswordChangedDate,
                                                  NonHumanAccount = u.NonHumanAccount,
                                                  PasswordRequiresChange = u.PasswordRequiresChange,
                                                  UseADAuthentication = u.UseADAuthentication,
                                                  UserID = u.UserID,
                                                  UserName = u.UserName,
                                                  WorkPhone = u.WorkPhone,
                                                  IsVendor = u.IsVendor,
                                                  IsLdapUser = u.IsLDAPUser,
                                                  OID = u.OID,
                                                  AccountType = u.AccountType
                                              }
                                     )
                                    .SingleOrDefaultAsync()
                                    .ConfigureAwait(false);
            }
        }

        #endregion

        /// <summary>
        ///     Given list of roles, removed all roles from a user and then re-assigns only the given roles.
        /// </summary>
        /// <param name="userId">User ID of user whose roles may be changed.</param>
        /// <param name="newRoles">
        ///     List of new roles for the user. Previous roles in the list are removed; new roles are added if not
        ///     already in the list.
        /// </param>
        /// <param name="rolesToRemove"> List of roles to remove from a user. </param>
        public async Task SetUserRolesAsync(int userId, IEnumerable<RoleInfo> newRoles, IEnumerable<RoleInfo> rolesToRemove)
        {
            // One context serves every removal, every addition and the user name lookup.
            await using (var context = new InternalSecurityContext())
            {
                // Builds a semicolon-separated list for the audit entry. For example, removing
                // Admin and Viewer yields "Admin; Viewer; ".
                var removedRoles = string.Empty;
                foreach (var role in rolesToRemove)
                {
                    // Each call is awaited before the next, in list order. Because all removals
                    // run before any addition, a role in both lists is removed first and then
                    // added again.
                    await context.RolesRemoveUserAsync(userId, role.RoleID).ConfigureAwait(false);
                    removedRoles += role.RoleName + "; ";
                }

                var modifiedRoles = string.Empty;
                foreach (var role in newRoles)
                {
                    await context.RolesAddUserAsync(userId, role.RoleID).ConfigureAwait(false);
                    modifiedRoles += role.RoleName + "; ";
                }

                // With two empty lists there is no user lookup and no audit entry. A role with an
                // empty name still appends "; ", so it still counts as a change.
                if (!string.IsNullOrEmpty(removedRoles) || !string.IsNullOrEmpty(modifiedRoles))
                {
                    // SingleAsync throws if userId matches no user. By then the role calls have
                    // already run, and the audit entry is skipped.
                    var userName = (await context.Users.SingleAsync(u => u.UserID == userId).ConfigureAwait(false)).UserName;

                    var userContext = new Context("UserName", userName);
                    var rolesContext = new Context("NewRoles", modifiedRoles);
                    var removedContext = new Context("RemovedRoles", removedRoles);

                    // The user name is passed as the acting identity and also as a context value,
                    // alongside both role lists.
                    Logging.Default.Audit("Verified User Modified Roles", $"Roles were added or removed from user verified by identity provider.", userName, userContext, rolesContext, removedContext);
                }
            }
        }

        /// <summary>
        /// Returns true only when a membership row exists for this user and product and that row is
        /// enabled.
        /// </summary>
        internal async Task<bool> IsUserMemberOfProductID(int userID, string productName)
        {
            // The product name must resolve to an ID first. An unknown name throws
            // ArgumentException below, before any membership query runs.
            var productID = await ProductDataProvider.Current.GetProductIDAsync(productName).ConfigureAwait(false);
            if (!productID.HasValue)
            {
                throw new ArgumentException($"Unrecognized product name '{productName}'.");
            }

            Logging.Default.Verbose("Reading if user is in product.", userID, productID);

            // This using declaration keeps the context alive until the method returns.
            await using var context = new InternalSecurityReadOnlyContext();

            // SingleOrDefaultAsync yields null when the user has no membership in the product, and
            // it throws if more than one row matches.
            var membership = (await context.Memberships.SingleOrDefaultAsync(m => m.UserID == userID && m.ProductID == productID).ConfigureAwait(false)).ToMembership();

            // The comparison with true turns a missing membership into false. So no row gives
            // false, Enabled false gives false, and only Enabled true gives true.
            return membership?.Enabled == true;
        }

        /// <summary>
        ///     Checks if a users account is locked out or not.
        /// </summary>
        /// <param name="userID">User ID of user being checked.</param>
        /// <returns>True if user is locked; else false.</returns>
        public async Task<bool> AccountIsLockedAsync(int userID)
        {
            await using var context = new InternalSecurityReadOnlyContext();
            // Fetches only the lock flag. Unlike GetUserByUserIDAsync, SingleAsync throws
            // InvalidOperationException when no user has this ID, so an unknown ID is never
            // reported as unlocked.
            return await context.Users.Where(u => u.UserID == userID).Select(u => u.AccountIsLocked).SingleAsync().ConfigureAwait(false);
        }
    }
}
