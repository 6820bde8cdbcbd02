/*
 * Reads user records from the security database and turns them into UserInfo objects. Results can
 * be narrowed to users who share a medical group with the signed-in user.
 * ShouldFilterByCurrentUserMedicalGroups makes that decision from a switch and two app
 * permissions, and the synchronous wrappers pass its result into GetFilteredUsers or
 * GetUsersByRole. Each query method builds one composable query and materializes it with ToArray
 * before its context is disposed. The signed-in user's ID comes from
 * AuthenticationSessionProvider.Current, and GetFilteredUsers also loads that user through
 * GetCurrentUser so that non-vendor callers do not see vendor accounts.
 */
using Microsoft.Extensions.Logging;
using Meltavex.Configuration;
using Meltavex.Json.EForms;
using Meltavex.Json.LimitedUseParameters;
using Meltavex.Security.Data.Internal;
using Meltavex.Security.Extensions;
using Meltavex.Utilities.Cryptography;
using Meltavex.Utilities.Extensions;
using Meltavex.Utilities.Extensions.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;

namespace Meltavex.Security
{
	public partial class UserDataProvider : IUserDataInternal, IUserData, IUserMedicalGroups, IUserRoles, IUserProducts, IUserProfiles, IUserAliases, IUserCombined
    {
		public const string PacsRisAdminStr = "Administrators";

		private const string _DefaultLDAPDomain = "LDAP";

		/// <summary>
		/// Synchronous wrapper used by GetUsers and GetUsersByRole; it blocks the calling thread
		/// until the asynchronous permission checks finish.
		/// </summary>
		public static bool ShouldFilterByCurrentUserMedicalGroups()
		{
			return ShouldFilterByCurrentUserMedicalGroupsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
		}

		/// <summary>
		/// Returns true when queries must be limited to the caller's medical groups. The switch
		/// turns filtering off outright. Otherwise the caller avoids filtering only by holding both
		/// EditUser and ViewMedicalGroups; for example, EditUser granted but ViewMedicalGroups
		/// denied still yields true.
		/// </summary>
		public static async System.Threading.Tasks.Task<bool> ShouldFilterByCurrentUserMedicalGroupsAsync()
		{
			// Checked first so the permission lookups are skipped entirely when filtering is
			// disabled.
			if (PreventFilteringByCurrentUserMedicalGroups)
				return false;

			// A caller who cannot edit users is always restricted, whatever their medical group
			// rights.
			if (!await AuthorizationProvider.Current.IsAppPermissionAuthorizedAsync(Permission.EditUser).ConfigureAwait(false))
				return true;

			// Reached only by callers holding EditUser; they still need ViewMedicalGroups to see
			// users outside their own groups.
			if (!await AuthorizationProvider.Current.IsAppPermissionAuthorizedAsync(Permission.ViewMedicalGroups).ConfigureAwait(false))
				return true;

			return false;
		}

		/// <summary>
		/// returns the IDs of users sharing a medical group with the logged user
		/// </summary>
		public static int[] UserIdsInMedicalGroupsBasedOnLoggedUser()
		{
			// Starts empty so a caller with no group memberships gets an empty array rather than
			// null.
			var results = System.Array.Empty<int>();
            using (InternalSecurityContext context = new InternalSecurityContext())
            {
				// This is only a query and is not run on its own; Contains below embeds it as a
				// subquery, so both steps reach the database in one round trip.
				var currentUserMedicalGroups = context.UsersInMedicalGroups.Where(umg => umg.UserID == AuthenticationSessionProvider.Current.GetActiveUsersID()).Select(mg => mg.MedicalGroupID);
                // Distinct collapses repeats. For example, if the signed-in user is in groups 3
                // and 5 and user 9 belongs to both, user 9 appears once. The signed-in user is
                // included whenever they belong to at least one group.
                results = context.UsersInMedicalGroups.Where(u => currentUserMedicalGroups.Contains(u.MedicalGroupID)).Select(x => x.UserID).Distinct().ToArray();
            }
            return results;
        }

        /// <summary>
        /// returns Patient Group names based on the logged user
        /// </summary>
        public static string[] PatientGroupsforLoggedUserId()
        {
            // Uses the read-only context; Distinct collapses a group name that appears on several
            // membership rows for the same user.
            var results = System.Array.Empty<string>();
            using (InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext())
            {
                results = context.UsersInPatientGroups.Where(x => x.UserID == AuthenticationSessionProvider.Current.GetActiveUsersID()).Select(y => y.PatientGroupName).Distinct().ToArray();
            }
            return results;
        }	
    
		
        
        /// <summary>
        /// Internal, so instances can only be created inside this assembly.
        /// </summary>
        internal UserDataProvider()
        {
        }

        #region IUserData Members

        /// <summary>
        /// Raised through OnUserCreated; subscribers receive this provider as the sender.
        /// </summary>
        public event EventHandler<UserCreatedEventArgs> UserCreated;

        UserInfo CreateUser(string userName, string firstName, string lastName, string homePhone, string workPhone, string domain, string email, bool useADAuthentication, bool vendor_use_only)
        {
            // Passes zero as the user ID to SaveUser; the ID in the returned UserInfo is then used
            // for the vendor flag.
            UserInfo user = (this as IUserData).SaveUser(0, userName, firstName, lastName, homePhone, workPhone, domain, email, useADAuthentication);
            // The vendor flag is stored in a separate step after the save. IsVendor on the
            // returned object is set locally to match, rather than read back from the database.
            if (vendor_use_only)
            {
                ReserveUserForVendorUse(user.UserID);
                user.IsVendor = true;
            }
            return user;
        }

		internal void ReserveUserForVendorUse(int userID)
		{
			// A writable context is needed because this changes the user row. The async call is
			// completed synchronously, so the flag is stored before the context is disposed.
			using (var context = new InternalSecurityContext())
			{
				// Set user as 'vendor account' user
				context.UsersSetIsVendorAsync(userID, true)
					.GetAwaiter()
					.GetResult();
			}
		}

        internal UserInfo GetCurrentUser()
        {
			// Any failure, such as no active session or a failed lookup, is swallowed and yields
			// null. GetFilteredUsers treats null as "apply no vendor restriction".
			try 
			{
                var userID = AuthenticationSessionProvider.Current.GetActiveUsersID();
	            return (this as IUserData).GetUser(userID);
			}
			catch (Exception) { }
			return null;
        }

        /// <summary>
        /// Retrieves users matching a filter.
        /// </summary>
        /// <param name="filter">A filter used to select users.</param>
        private UserInfo[] GetUsers(UserFilter filter)
        {
            // The medical group restriction is decided again on every call, from the caller's
            // current permissions.
            return GetFilteredUsers(filter, ShouldFilterByCurrentUserMedicalGroups());
        }

        /// <summary>
        /// Determines if a user belongs to a specific role in a specific product.
        /// </summary>
        /// <param name="userID">The ID of a user.</param>
        /// <param name="roleName">Name of the role.</param>
        /// <param name="productID">ID of the product.</param>
        private bool IsUserInRole(int userID, string roleName, int productID)
        {
            // Get roles
            Instrumentation.Logging.Default.Verbose("Getting roles for current user.");
            // Loads every role the user has in the product and matches names case-insensitively
            // with the invariant culture. An empty role array yields false.
            return System.Array.Exists(
                (this as IUserRoles).GetRoles(userID, productID),
                role => string.Equals(roleName, role.RoleName, StringComparison.InvariantCultureIgnoreCase)
            );
        }

        /// <summary>
        /// Retrieves users using a JIT filter.
        /// </summary>
        /// <param name="filter">A filter used to select users.</param>
        protected UserInfo[] GetFilteredUsers(UserFilter filter, bool filterByMedicalGroupRestrictions)
        {
            // An explicit ProductID takes precedence, and the Product name is resolved only when
            // no ID is given. Any lookup failure becomes an ArgumentException naming the product,
            // and the original exception is not kept.
            int? productID = filter.ProductID;
            if (!productID.HasValue && !string.IsNullOrEmpty(filter.Product))
            {
                // If there is no valid ID for the Product, then we need to bail.
                // You can't build a valid filter without a product.
                try
                {
                    productID = ProductDataProvider.Current.GetProductID(filter.Product);
                }
                catch (Exception)
                {
                    throw new ArgumentException(string.Format("Unrecognized product name '{0}'.", filter.Product));
                }
            }

            Instrumentation.Logging.Default.Verbose("Reading users by user filter.");

            // All filters below combine with AND. A null or blank filter field adds no condition,
            // and nothing is sent to the database until ToArray at the end.
            using (InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext())
            {
                // Lists holding IDs, used for sub-searching
                List<int> rolesUsers = null;
                // The ID lists are filled by separate queries that run immediately through ToList.
                // The main query then checks membership against these in-memory lists.
                List<int> medicalGroupUsers = null;
                List<int> productUsers = null;
               
                var users = from u in context.Users select u;

                // apply user filtering, based on medical group privileges of the logged user
                if (filterByMedicalGroupRestrictions)
                {
                    // Left as an unexecuted query so it is folded into the join below.
                    var currentUserMedicalGroups = context.UsersInMedicalGroups.Where(umg => umg.UserID == AuthenticationSessionProvider.Current.GetActiveUsersID()).Select(umg => umg.MedicalGroupID);
                    // Joins each user to their memberships in the caller's groups. A user who
                    // shares two groups yields two rows, hence Distinct. If the caller belongs to
                    // no group, the result is empty.
                    users = users.Join(context.UsersInMedicalGroups.Join(currentUserMedicalGroups, umg => umg.MedicalGroupID, x => x, (userInMg, x) => userInMg), user => user.UserID, userInMg => userInMg.UserID, (user, userInMg) => user).Distinct();
                }
                // Apply the JIT filter
                if (filter.AccountIsLocked.HasValue)
                {
                    users = users.Where(u => u.AccountIsLocked == filter.AccountIsLocked.Value);
                }
                if (filter.ActiveDirectoryUser.HasValue)
                {
                    users = users.Where(u => u.UseADAuthentication == filter.ActiveDirectoryUser.Value);
                }
                if (filter.CreatedOnMaximum.HasValue)
                {
                    // Both date bounds are exclusive. For example, a CreatedOnMinimum equal to a
                    // user's creation date excludes that user, and the same holds for the
                    // LastLogin bounds.
                    users = users.Where(u => u.CreatedOnDate < filter.CreatedOnMaximum.Value);
                }
                if (filter.CreatedOnMinimum.HasValue)
                {
                    users = users.Where(u => u.CreatedOnDate > filter.CreatedOnMinimum.Value);
                }
                if (!string.IsNullOrWhiteSpace(filter.Domain))
                {
                    // Text fields use WhereLike from the Linq extensions instead of an equality
                    // test.
                    users = users.WhereLike(u => u.Domain, filter.Domain);
                }
                if (!string.IsNullOrWhiteSpace(filter.Email))
                {
                    users = users.WhereLike(u => u.Email, filter.Email);
                }
                if (!string.IsNullOrWhiteSpace(filter.FirstName))
                {
                    users = users.WhereLike(u => u.FirstName, filter.FirstName);
                }
                if (!string.IsNullOrWhiteSpace(filter.HomePhone))
                {
                    users = users.WhereLike(u => u.HomePhone, filter.HomePhone);
                }
                if (filter.IsNonHumanAccount.HasValue)
                {
                    users = users.Where(u => u.NonHumanAccount == filter.IsNonHumanAccount.Value);
                }
                if (filter.IsVisible.HasValue)
                {
                    users = users.Where(u => u.IsVisible == filter.IsVisible.Value);
                }
                if (filter.LastLoginMaximum.HasValue)
                {
                    users = users.Where(u => u.LastLoginDate < filter.LastLoginMaximum.Value);
                }
                if (filter.LastLoginMinimum.HasValue)
                {
                    users = users.Where(u => u.LastLoginDate > filter.LastLoginMinimum.Value);
                }
                if (!string.IsNullOrWhiteSpace(filter.LastName))
                {
                    users = users.WhereLike(u => u.LastName, filter.LastName);
                }
                if (filter.MedicalGroupID.HasValue)
                {
                    // The medical group ID filter is applied in addition to any restriction from
                    // the caller's own groups, so a user must pass both.
                    medicalGroupUsers = context.UsersInMedicalGroups.Where(m => m.MedicalGroupID == filter.MedicalGroupID.Value).Select(m => m.UserID).ToList<int>();
                    users = users.Where(u => medicalGroupUsers.Contains(u.UserID));
                }
                if (filter.PasswordRequiresChange.HasValue)
                {
                    users = users.Where(u => u.PasswordRequiresChange == filter.PasswordRequiresChange.Value);
                }
                if (productID.HasValue)
                {
                    // Only enabled memberships count, so a user whose membership in the product is
                    // disabled is excluded.
                    productUsers = context.Memberships.Where(m => m.ProductID == productID.Value && m.Enabled == true).Select(m => m.UserID).ToList<int>();
                    users = users.Where(u => productUsers.Contains(u.UserID));
                }
                if (filter.RoleID.HasValue)
                {
                    // The role filter uses RoleID alone; it does not check the role against the
                    // product filter.
                    rolesUsers = context.UsersInRoles.Where(r => r.RoleID == filter.RoleID.Value).Select(r => r.UserID).ToList<int>();
                    users = users.Where(u => rolesUsers.Contains(u.UserID));
                }
                if (filter.UserID.HasValue)
                {
                    users = users.Where(u => u.UserID == filter.UserID.Value);
                }
                if (!string.IsNullOrWhiteSpace(filter.UserName))
                {
                    users = users.WhereLike(u => u.UserName, filter.UserName);
                }
                if (!string.IsNullOrWhiteSpace(filter.WorkPhone))
                {
                    users = users.WhereLike(u => u.WorkPhone, filter.WorkPhone);
                }

                // If filtering by user ID, don't apply this filter
                // This is used when updating a user's medical groups from the Security Admin
                // but also checks if logged in user was vendor, then filter by vendor use only
                if (filter.IsVendor == null && filter.UserID == null)
                {
                    var loggedUser = GetCurrentUser();
                    if (loggedUser != null && loggedUser.IsVendor == false)
                        filter.IsVendor = false;
                }
                if (filter.IsVendor.HasValue)
                {
                    users = users.Where(u => u.IsVendor == filter.IsVendor.Value);
                }
                // The projection is part of the query, so only the mapped columns are read.
                // ToArray materializes the results while the context is still open.
                return users.Select(u => new UserInfo
                {
                    AccountIsLocked         = u.AccountIsLocked,
                    AllowAutoLogin          = u.AllowAutoLogin,
                    Anonymous               = u.Anonymous,
                    CreatedOnDate           = u.CreatedOnDate,
                    Domain                  = u.Domain,
                    Email                   = u.Email,
                    FirstName               = u.FirstName,
                    HomePhone               = u.HomePhone,
                    IsVisible               = u.IsVisible,
                    LastLoginDate           = u.LastLoginDate,
                    LastName                = u.LastName,
                    LastPasswordChangedDate = u.LastPasswordChangedDate,
                    NonHumanAccount         = u.NonHumanAccount,
                    PasswordRequiresChange  = u.PasswordRequiresChange,
                    UseADAuthentication     = u.UseADAuthentication,
                    UserID                  = u.UserID,
                    UserName                = u.UserName,
                    WorkPhone               = u.WorkPhone,
                    IsVendor                = u.IsVendor,
					IsLdapUser				= u.IsLDAPUser,
					OID						= u.OID,
					AccountType				= u.AccountType
                }).ToArray();
            }
        }

        /// <summary>
        /// Retrieves users by role.
        /// </summary>
        /// <param name="roleId">Identification number of the role.</param>
        /// <param name="productName">Name of the product.</param>
        private UserInfo[] GetUsersByRole(int roleId, string productName)
        {
            // Same as GetUsers: the medical group restriction comes from the caller's current
            // permissions.
            return GetUsersByRole(roleId, productName, ShouldFilterByCurrentUserMedicalGroups());
        }

        /// <summary>
        /// Retrieves users by role.
        /// </summary>
        /// <param name="roleId">Identification number of the role.</param>
        /// <param name="productName">Name of the product.</param>
        protected UserInfo[] GetUsersByRole(int roleId, string productName, bool filterByMedicalGroupRestrictions)
        {
            Instrumentation.Logging.Default.Verbose("Reading users by role.");
            UserInfo[] returnValue = System.Array.Empty<UserInfo>();
            int? productID = null;
            // A null or blank product name means no product condition. An unknown name raises
            // ArgumentException and discards the lookup error.
            if (!string.IsNullOrWhiteSpace(productName))
            {
                try
                {
                    productID = ProductDataProvider.Current.GetProductID(productName);
                }
                catch (Exception)
                {
                    throw new ArgumentException("Unrecognized product name '" + productName + "'.");
                }
            }

            using (InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext())
            {
                List<int> rolesUsers = null;
                
                var users = from u in context.Users select u;

                // Built on every call but used only when filtering is on; as an unexecuted query
                // it costs nothing otherwise.
                var currentUserMedicalGroups = context.UsersInMedicalGroups
                    .Where(umg => umg.UserID == AuthenticationSessionProvider.Current.GetActiveUsersID()).Select(umg => umg.MedicalGroupID);

                // apply user filtering, based on medical group privileges of the logged user
                if (filterByMedicalGroupRestrictions) {
                    // Same join as in GetFilteredUsers. Distinct removes the duplicate rows from
                    // users who share several of the caller's groups.
                    users = users.Join(context.UsersInMedicalGroups.Join(currentUserMedicalGroups, umg => umg.MedicalGroupID, x => x, (userInMg, x) => userInMg), user => user.UserID, userInMg => userInMg.UserID, (user, userInMg) => user).Distinct();
                }

                // Role membership is fetched eagerly into a list, and the users are then matched
                // against it. A role with no members gives an empty result.
                rolesUsers = context.UsersInRoles.Where(r => r.RoleID == roleId).Select(r => r.UserID).ToList<int>();
                users = users.Where(u => rolesUsers.Contains(u.UserID));

                if (productID.HasValue)
                {
                    // As in GetFilteredUsers, only enabled memberships in the product qualify.
                    List<int> productUsers = context.Memberships.Where(m => m.ProductID == productID.Value && m.Enabled == true).Select(m => m.UserID).ToList<int>();
                    users = users.Where(u => productUsers.Contains(u.UserID));
                }
                // Unlike GetFilteredUsers, no vendor restriction is applied here, so vendor
                // accounts are returned whenever they match.
                returnValue = users.Select(u => new UserInfo
                {
                    AccountIsLocked         = u.AccountIsLocked,
                    AllowAutoLogin          = u.AllowAutoLogin,
                    Anonymous               = u.Anonymous,
                    CreatedOnDate           = u.CreatedOnDate,
                    Domain                  = u.Domain,
                    Email                   = u.Email,
                    FirstName               = u.FirstName,
                    HomePhone               = u.HomePhone,
                    IsVisible               = u.IsVisible,
                    LastLoginDate           = u.LastLoginDate,
                    LastName                = u.LastName,
                    LastPasswordChangedDate = u.LastPasswordChangedDate,
                    NonHumanAccount         = u.NonHumanAccount,
                    PasswordRequiresChange  = u.PasswordRequiresChange,
                    UseADAuthentication     = u.UseADAuthentication,
                    UserID                  = u.UserID,
                    UserName                = u.UserName,
                    WorkPhone               = u.WorkPhone,
                    IsVendor                = u.IsVendor,
					IsLdapUser				= u.IsLDAPUser,
					OID						= u.OID,
					AccountType				= u.AccountType
				}).ToArray();
            }

            return returnValue;
        }

        /// <summary>
        /// Get users by usernames
        /// </summary>
        private static UserInfo[] GetUsersByUsernames(HashSet<string> usernamesHashSet)
        {
            // Uses the writable context, unlike the other readers. Names are matched exactly
            // rather than with WhereLike, and no medical group or vendor restriction is applied.
            using (InternalSecurityContext context = new InternalSecurityContext())
            {
                var users = from u in context.Users
                    where usernamesHashSet.Contains(u.UserName)
                    select new UserInfo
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
                    };

                // An empty set matches no names, so the result is an empty array.
                return users.ToArray();
            }
        }

        #endregion

        /// <summary>
        /// Copies the delegate first, so an unsubscribe on another thread cannot leave a null
        /// reference between the check and the call.
        /// </summary>
        void OnUserCreated(UserCreatedEventArgs e)
        {
            var handler = UserCreated;
            handler?.Invoke(this, e);
        }

        int? IUserData.GetUserID(string userName)
        {
            Instrumentation.Logging.Default.Verbose($"Reading UserID from UserName", userName);
            using (InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext())
            {
                try
                {
                    // Single throws InvalidOperationException both when no user has the name and
                    // when several do. For example, the same user name in two domains yields null;
                    // the domain overload tells them apart.
                    return context.Users.Where(u => u.UserName == userName).Select(u => u.UserID).Single();
                }
                catch (InvalidOperationException) { }
                   
                return null;
            }
        }

        int? IUserData.GetUserID(string userName, string domain)
        {
            // A blank domain falls back to the name-only lookup, with its rule that duplicate
            // names yield null.
            if (String.IsNullOrWhiteSpace(domain))
            {
                return (this as IUserData).GetUserID(userName);
            }
            Instrumentation.Logging.Default.Verbose($"Reading UserID from UserName", userName, domain);
            using (InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext())
            {
                try
                {
                    // Name and domain must both match exactly. Zero matches or more than one both
                    // end in null.
                    return context.Users.Where(u => u.UserName == userName && u.Domain == domain).Select(u => u.UserID).Single();
                }
                catch (InvalidOperationException) { }
                   
                return null;
            }
        }

    }
}
