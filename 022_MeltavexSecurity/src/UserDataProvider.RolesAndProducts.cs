/*
 * Answers medical-group, role, product-membership, license and profile questions for a user,
 * opening a short-lived security context for each call and projecting entity rows into info
 * objects. Writes go through InternalSecurityContext and its methods such as RolesAddUserAsync or
 * ProductsAddUserAsync, and most reads use InternalSecurityReadOnlyContext. Many interface
 * overloads fill in the current user from AuthenticationProvider.Current or the running product
 * from ProductDataProvider, then pass to a single private worker. Synchronous members block on the
 * async workers with GetAwaiter().GetResult(). Role lookups fall back from direct role assignments
 * to roles recorded on the user's active sessions.
 */
using Microsoft.EntityFrameworkCore;
using Meltavex.HealthInformation.Data;
using Meltavex.Instrumentation;
using Meltavex.Instrumentation.Extensions;
using Meltavex.Instrumentation.LoggingContext;
using Meltavex.Security.Data.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Meltavex.Security
{
    /// <summary>
    /// This puts an object layer over top the Entity framework and stored procedures for
    /// session information retrieval and storage
    /// </summary>
    public partial class UserDataProvider : IUserDataInternal
    {
        #region IUserMedicalGroups Service


        /// <summary>
        /// Gets the medical groups for the users session.
        /// The infomation is retrieved from the database
        /// </summary>
        /// <returns>an array of MedicalGroupInfo</returns>
        MedicalGroupInfo[] IUserMedicalGroups.GetMedicalGroups(int userID)
        {
            Logging.Default.Verbose("Reading medical groups by user.", userID);

            using (var securityContext = new InternalSecurityReadOnlyContext())
            {
                // The group IDs are loaded into a list first, so the second query turns Contains
                // into a list of constants. A user with no group rows gets an empty array, not
                // null.
                var medicalGroupIDs = securityContext.UsersInMedicalGroups
                    .Where(u => u.UserID == userID)
                    .Select(u => u.MedicalGroupID)
                    .ToList();
                return securityContext.MedicalGroups
                    .Where(m => medicalGroupIDs.Contains(m.MedicalGroupID))
                    .Select(m => new MedicalGroupInfo()
                    {
                        Description = m.Description,
                        MedicalGroupID = m.MedicalGroupID,
                        MedicalGroupName = m.MedicalGroupName,
                        TenantFilter = m.TenantFilter
                    }).ToArray();

            }

        }

        #endregion



        #region IUserRoles Service


        /// <summary>
        /// Uses the running product's ID, so callers get only the roles that apply to this program.
        /// </summary>
        RoleInfo[] IUserRoles.GetRoles(int userID)
        {
            return this.GetRoles(userID, ProductDataProvider.ProductID);
        }

        RoleInfo[] IUserRoles.GetRoles(int userID, int productID)
        {
            return this.GetRoles(userID, productID);
        }

        /// <summary>
        /// Looks for roles in two steps. It first reads direct assignments in UsersInRoles for the
        /// user and product. Only if there are none does it read the roles attached to that user's
        /// active sessions for the same product.
        /// </summary>
        private RoleInfo[] GetRoles(int userID, int productID)
        {
            Logging.Default.Verbose("Reading roles for user by product.", productID, userID);

            RoleInfo[] roles;
            using (var securityContext = new InternalSecurityReadOnlyContext())
            {
                // roleIDs is never materialized, so it stays a query and is composed into the
                // Roles query as a subquery. Both run in one database round trip.
                var roleIDs = securityContext.UsersInRoles
                    .Where(r => r.UserID == userID && r.ProductID == productID)
                    .Select(r => r.RoleID);
                roles = securityContext.Roles
                    .Where(r => roleIDs.Contains(r.RoleID))
                    .Select(r => new RoleInfo()
                    {
                        Description = r.Description,
                        ProductID = r.ProductID,
                        RoleID = r.RoleID,
                        RoleName = r.RoleName
                    }).ToArray();

                // The fallback runs only on an empty first result. Example: a user with no
                // UsersInRoles rows for product 5, but an active session for product 5 that
                // carries roles 3 and 7, gets roles 3 and 7. The same role ID on several sessions
                // still appears once, because the result is filtered from Roles by Contains.
                if (roles.Length == 0)
                {
                    var actUserRoleIDs = securityContext.ActiveSessionRoles
                        .Join(
                            securityContext.ActiveSessions, asr => asr.SessionID, actses => actses.SessionID,
                            (asr, actses) => new { asr, actses })
                        .Where(h => h.actses.ProductID == productID && h.actses.UserID == userID)
                        .Select( h => h.asr.RoleID);

                    roles = securityContext.Roles
                        .Where(r => actUserRoleIDs.Contains(r.RoleID))
                        .Select(r => new RoleInfo()
                        {
                            Description = r.Description,
                            ProductID = r.ProductID,
                            RoleID = r.RoleID,
                            RoleName = r.RoleName
                        }).ToArray();
                }
            }

            return roles;
        }

        /// <summary>
        /// Unlike the userID overloads, this reads only active-session roles and never looks at
        /// UsersInRoles. A user with assigned roles but no active session row gets an empty array.
        /// </summary>
        RoleInfo[] IUserRoles.GetRoles()
        {
            int userID = AuthenticationProvider.Current.GetCurrentUser().UserID;
            int productID = ProductDataProvider.ProductID;
            Logging.Default.Verbose("Reading roles for current user's active session.", productID, userID);

            RoleInfo[] roles;
            using (var securityContext = new InternalSecurityReadOnlyContext())
            {
                var actUserRoleIDs = securityContext.ActiveSessionRoles
                    .Join(
                        securityContext.ActiveSessions, asr => asr.SessionID, actses => actses.SessionID,
                        (asr, actses) => new { asr, actses })
                    .Where(h => h.actses.ProductID == productID && h.actses.UserID == userID)
                    .Select(h => h.asr.RoleID);

                roles = securityContext.Roles
                    .Where(r => actUserRoleIDs.Contains(r.RoleID))
                    .Select(r => new RoleInfo()
                    {
                        Description = r.Description,
                        ProductID = r.ProductID,
                        RoleID = r.RoleID,
                        RoleName = r.RoleName
                    }).ToArray();
            }

            return roles;
        }


        /// <summary>
        /// Gets all the roles for a given product from the database.
        /// </summary>
        /// <returns></returns>
        RoleInfo[] IUserRoles.GetAllRolesForProductID(int productID)
        {
            Logging.Default.Verbose("Reading all roles for product ID.", productID);

            // The current user and the filter setting are read before the context is opened, and
            // both feed the role filter below.
            var currentUser = GetCurrentUser();
            var filterRoles = ShouldFilterByCurrentUserMedicalGroups();

            using (var securityContext = new InternalSecurityReadOnlyContext())
            {
                var entities = securityContext.Roles
                .Where(r => r.ProductID == productID);

                // Only the role named PacsRisAdminStr is removed, and only when medical-group
                // filtering is on and the current user is not a vendor. Every other role for the
                // product is always returned.
                if (filterRoles && !currentUser.IsVendor)
                {
                    // pacs admin should only ever see by default,
                    // meaning that this program should have running
                    // medical group checking set to false,
                    // but a vendor account that also has this setting on, should
                    // still see all roles by default.
                    entities = entities.Where(r => r.RoleName != PacsRisAdminStr);
                }

                return entities.Select(r => new RoleInfo()
                {
                    Description = r.Description,
                    ProductID = r.ProductID,
                    RoleID = r.RoleID,
                    RoleName = r.RoleName
                }).ToArray();
            }
        }

        /// <summary>
        /// Does nothing if the user already holds the role. SingleOrDefault throws if more than one
        /// UsersInRoles row matches the pair.
        /// </summary>
        void IUserRoles.AddUserToRole(int userID, int roleID)
        {
            using (var securityContext = new InternalSecurityContext())
            {
                var usersInRoles = securityContext.UsersInRoles
                    .SingleOrDefault(r => r.RoleID == roleID && r.UserID == userID);
                if (usersInRoles != null)
                {
                    // in role already, skip PACS level
                    return;
                }

                // otherwise add the role to the user
                securityContext.RolesAddUserAsync(userID, roleID).GetAwaiter().GetResult();

                // audit the action
                var user = securityContext.Users.Single(u => u.UserID == userID);
                // The audit lookups run after the add call. If either the user or the role row is
                // missing, Single throws after the role has already been added, and no audit entry
                // is written.
                var role = securityContext.Roles.Single(r => r.RoleID == roleID);

                Logging.Default.Audit(
                    "User Added to Role",
                    new UserContext() { UserName = user.UserName },
                    new RoleContext() { RoleName = role.RoleName });
            }
        }

        /// <summary>
        /// Mirror of AddUserToRole: it does nothing when no assignment exists, removes the
        /// assignment, and then audits by user name and role name.
        /// </summary>
        void IUserRoles.RemoveUserFromRole(int userID, int roleID)
        {
            using (var securityContext = new InternalSecurityContext())
            {
                var usersInRoles = securityContext.UsersInRoles
                    .SingleOrDefault(r => r.RoleID == roleID && r.UserID == userID);
                if (usersInRoles == null)
                {
                    // not in role already, skip PACS level
                    return;
                }

                // else remove the user from that role
                securityContext.RolesRemoveUserAsync(userID, roleID).GetAwaiter().GetResult();

                // audit the action
                var user = securityContext.Users.Single(u => u.UserID == userID);
                // As in AddUserToRole, Single throws here after the removal has already run if the
                // user or role row is missing.
                var role = securityContext.Roles.Single(r => r.RoleID == roleID);

                Logging.Default.Audit(
                    "User Removed from Role",
                    new UserContext() { UserName = user.UserName },
                    new RoleContext() { RoleName = role.RoleName });
            }
        }

        /// <summary>
        /// Is the user a member of a specific role
        /// </summary>
        /// <param name="roleName"></param>
        /// <returns>a boolean value indicating wether the user is a member of the role</returns>
        bool IUserRoles.IsUserInRole(string roleName)
        {
            // Always checks the authenticated current user. Its roles come from GetAllRoles on the
            // internal interface, not from the product-scoped GetRoles above.
            int userID = AuthenticationProvider.Current.GetCurrentUser().UserID;

            Logging.Default.Verbose("Getting roles for current user.");

            // Get the list of roles for this user
            var roles = ((IUserDataInternal)this).GetAllRoles(userID);

            // The comparison ignores case and culture, so "admin" matches a role named "ADMIN". A
            // user with no roles always gets false.
            return System.Array.Exists(roles, (role) =>
            {
                return string.Equals(roleName, role.RoleName, StringComparison.InvariantCultureIgnoreCase);
            });
        }

        #endregion // IUserRoles Service


        #region IProduct Service

        ProductInfo[] IUserProducts.GetProducts(int userID)
        {
            Logging.Default.Verbose("Reading products for user.", userID);

            using (var securityContext = new InternalSecurityReadOnlyContext())
            {
                // Membership rows are matched by user only, with no check on their Enabled flag,
                // so products with disabled memberships are still returned.
                var productIDs = securityContext.Memberships
                    .Where(m => m.UserID == userID)
                    .Select(m => m.ProductID)
                    .ToList();
                return securityContext.Products
                    .Where(p => productIDs.Contains(p.ProductID))
                    .Select(p => new ProductInfo()
                    {
                        Description = p.Description,
                        ProductID = p.ProductID,
                        ProductName = p.ProductName,
                        ShortName = p.ShortName
                    }).ToArray();

            }
        }

        /// <summary>
        /// Synchronous wrapper for the running product. It blocks on the shared async worker.
        /// </summary>
        void IUserProducts.AuthorizeUser(int userID, bool userIsAuthorized)
        {
            AuthorizeUserAsync(userID, userIsAuthorized, ProductDataProvider.ProductID)
                .ConfigureAwait(false).GetAwaiter().GetResult();
        }

        async Task IUserProducts.AuthorizeUserAsync(int userID, bool userIsAuthorized)
        {
            await AuthorizeUserAsync(userID, userIsAuthorized, ProductDataProvider.ProductID)
                .ConfigureAwait(false);
        }

        void IUserProducts.AuthorizeUser(int userID, bool userIsAuthorized, int productID)
        {
            AuthorizeUserAsync(userID, userIsAuthorized, productID)
                .ConfigureAwait(false).GetAwaiter().GetResult();
        }

        async Task IUserProducts.AuthorizeUserAsync(int userID, bool userIsAuthorized, int productID)
        {
            await AuthorizeUserAsync(userID, userIsAuthorized, productID)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Owns the write context for one call and disposes it only after the awaited worker has
        /// finished.
        /// </summary>
        private async Task AuthorizeUserAsync(int userID, bool userIsAuthorized, int productID)
        {
            using (var securityContext = new InternalSecurityContext())
            {
                await this.AuthorizeUserAsync(
                    userID,
                    userIsAuthorized,
                    productID,
                    securityContext)
                .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reads the user's single membership for the product. SingleOrDefaultAsync throws if
        /// duplicate rows exist. It then changes state only when the request differs from what is
        /// stored.
        /// </summary>
        private async Task AuthorizeUserAsync(
            int userID,
            bool userIsAuthorized,
            int productID,
            InternalSecurityContext context)
        {
            var membership = await context.Memberships
                .SingleOrDefaultAsync(m => m.UserID == userID && m.ProductID == productID)
                .ConfigureAwait(false);
            // Decision table: granting access when an enabled membership exists, or revoking it
            // when the membership is missing or disabled, both return without a write. Any other
            // grant calls ProductsAddUserAsync, which covers both a missing and a disabled
            // membership. Any other revoke calls ProductsRemoveUserAsync on an enabled membership.
            if (userIsAuthorized && membership != null && membership.Enabled)
            {
                // already authorized, do nothing
                return;
            }
            if (!userIsAuthorized && (membership == null || !membership.Enabled))
            {
                // already not authorized or membership doesn't exist, do nothing
                return;
            }

            if (userIsAuthorized)
            {
                await context.ProductsAddUserAsync(userID, productID).ConfigureAwait(false);
            }
            else
            {
                await context.ProductsRemoveUserAsync(userID, productID).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The default overloads pass the product's name rather than its ID, because the check
        /// below is keyed by name.
        /// </summary>
        bool IUserProducts.IsUserAuthorized(int userID)
        {
            return ((IUserProducts)this).IsUserAuthorized(userID, ProductDataProvider.ProductName);
        }

        async Task<bool> IUserProducts.IsUserAuthorizedAsync(int userID)
        {
            return await ((IUserProducts)this).IsUserAuthorizedAsync(userID, ProductDataProvider.ProductName)
                .ConfigureAwait(false);
        }

        bool IUserProducts.IsUserAuthorized(int userID, string productName)
        {
            return IsUserAuthorizedAsync(userID, productName).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        async Task<bool> IUserProducts.IsUserAuthorizedAsync(int userID, string productName)
        {
            return await IsUserAuthorizedAsync(userID, productName)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// A null result from MembershipIsUserAuthorizedAsync is treated as not authorized, so
        /// unknown users or products return false instead of throwing.
        /// </summary>
        private static async Task<bool> IsUserAuthorizedAsync(int userID, string productName)
        {
            using (var securityContext = new InternalSecurityContext())
            {
                return (await securityContext.MembershipIsUserAuthorizedAsync(userID, productName)
                    .ConfigureAwait(false))
                    ?? false;
            }
        }

        /// <summary>
        /// Did the user accept the license for this product?
        /// </summary>
        /// <returns>a boolean value indicating wether the user accepted the license</returns>
        bool IUserProducts.GetLicenseAgreementAcceptance()
        {
            int userID = AuthenticationProvider.Current.GetCurrentUser().UserID;
            return ((IUserProducts)this).GetLicenseAgreementAcceptance(userID);
        }

        /// <summary>
        /// Always checks the running product, whatever product the caller has in mind. Single
        /// throws when the user has no membership row for it, and a null AcceptedLicense counts as
        /// not accepted.
        /// </summary>
        bool IUserProducts.GetLicenseAgreementAcceptance(int userID)
        {
            Logging.Default.Verbose("Reading whether user has accepted license agreement.", userID, ProductDataProvider.ProductID);

            using (var securityContext = new InternalSecurityReadOnlyContext())
            {
                return securityContext.Memberships
                    .Where(m =>
                        m.UserID == userID &&
                        m.ProductID == ProductDataProvider.ProductID)
                    .Select(m => m.AcceptedLicense)
                    .Single()
                    .GetValueOrDefault(false);
            }
        }

        void IUserProducts.SetLicenseAgreementAcceptance(bool accepted)
        {
            int userID = AuthenticationProvider.Current.GetCurrentUser().UserID;
            ((IUserProducts)this).SetLicenseAgreementAcceptance(userID, accepted);
        }

        /// <summary>
        /// The audit entry is written before the database update and names the current user, even
        /// when userID refers to someone else. If the update then fails, the audit still records
        /// the action.
        /// </summary>
        void IUserProducts.SetLicenseAgreementAcceptance(int userID, bool accepted)
        {
            int productID = ProductDataProvider.ProductID;
            var productName = ProductDataProvider.ProductName;
            var action = string.Format("End User License Agreement {0}", accepted ? "Accepted" : "Rejected");

            Version productVersion = Assembly.GetEntryAssembly().GetName().Version;
            string version = $"{productVersion.Major}.{productVersion.Minor}.{productVersion.Build}";
            var detail = "Version = " + version;

            var user = GetCurrentUser();
            
            Logging.Default.Audit(action, detail, user.UserName, new ProductContext() { ProductName = productName });

            using (var securityContext = new InternalSecurityContext())
            {
                securityContext.MembershipUpdateLicenseAcceptanceByUserAndProductAsync(userID, productID, accepted)
                    .GetAwaiter().GetResult();
            }
        }
        #endregion // IProduct Service

        #region IUserProfiles Service


        /// <summary>
        /// Gets the profile item with the given name that belongs to a product and user
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns>a ProfileInfo</returns>
        ProfileInfo IUserProfiles.GetProfile(int userID, string propertyName, bool includeDefaults, string optionalDefaultKey)
        {
            // Profiles are always scoped to the running product. includeDefaults and
            // optionalDefaultKey are passed unchanged to ProfileSelectByNameAsync.
            var productID = ProductDataProvider.ProductID;
            Logging.Default.Verbose("Reading user profile.", userID, productID, propertyName, includeDefaults, optionalDefaultKey);

            using (var securityContext = new InternalSecurityContext())
            {
                var task = securityContext
                    .ProfileSelectByNameAsync(userID, productID, propertyName, includeDefaults, optionalDefaultKey)
                    .GetAwaiter();
                // SingleOrDefault throws if the procedure returns more than one row for the name.
                // When it returns none, a null row is handed to ToProfileInfo.
                var profileData = task.GetResult().SingleOrDefault();

                return profileData.ToProfileInfo();
            }
        }

        /// <summary>
        /// Fills optionalDefaultKey with null. The two-argument overload below also turns
        /// includeDefaults off.
        /// </summary>
        ProfileInfo IUserProfiles.GetProfile(int userID, string propertyName, bool includeDefaults)
        {
            return ((IUserProfiles)this).GetProfile(userID, propertyName, includeDefaults, null);
        }

        ProfileInfo IUserProfiles.GetProfile(int userID, string propertyName)
        {
            return ((IUserProfiles)this).GetProfile(userID, propertyName, false, null);
        }

        /// <summary>
        /// Gets the profile items that belong to a product and user
        /// </summary>
        /// <returns>an array of ProfileInfo</returns>
        ProfileInfo[] IUserProfiles.GetProfiles(int userID, bool includeDefaults, string optionalDefaultKey)
        {
            // Same scoping as GetProfile, but every returned row is converted. An empty result
            // gives an empty array.
            var productID = ProductDataProvider.ProductID;
            Logging.Default.Verbose("Reading user profiles.", userID, productID, includeDefaults, optionalDefaultKey);

            using (var securityContext = new InternalSecurityContext())
            {
                return securityContext
                    .ProfileSelectByProductIDAsync(userID, productID, includeDefaults, optionalDefaultKey)
                    .GetAwaiter().GetResult()
                    .Select(r => r.ToProfileInfo())
                    .ToArray();
            }
        }

        /// <summary>
        /// Convenience overloads that pass null for optionalDefaultKey. The single-argument form
        /// also passes false for includeDefaults.
        /// </summary>
        ProfileInfo[] IUserProfiles.GetProfiles(int userID, bool includeDefaults)
        {
            return ((IUserProfiles)this).GetProfiles(userID, includeDefaults, null);
        }

        ProfileInfo[] IUserProfiles.GetProfiles(int userID)
        {
            return ((IUserProfiles)this).GetProfiles(userID, false, null);
        }
        #endregion

    }
}
