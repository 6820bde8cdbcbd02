using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Meltavex.Common.Configuration;
using Meltavex.Instrumentation;
using Meltavex.Security.Data.Internal;
using Meltavex.Security.Filters;

namespace Meltavex.Security
{
	/// <summary>
	/// Provides access to role information.
	/// </summary>
	public class RoleDataProvider : IRoleDataInternal
	{
		///==========================================================================
		/// <summary>
		/// The current RoleDataProvider.
		/// </summary>
		public static IRoleDataInternal Current = new RoleDataProvider();


		///==========================================================================
		/// <summary>
		/// Default constructor for unit tests.
		/// </summary>
		internal RoleDataProvider()
		{
		}

		#region IRoleData implementation

		///==========================================================================
		/// <summary>
		/// Gets role info for roles available only in this product.
		/// </summary>
		RoleInfo[] IRoleData.GetRoles()
		{
			// Only roles of the product this server runs for are returned. ToArray runs the query
			// before the context is disposed.
			Logging.Default.Verbose("Reading roles by productID.");
			using var context = new InternalSecurityReadOnlyContext();
			var roles = context.Roles
				.Where(r => r.ProductID == ProductDataProvider.ProductID)
				.Select(r => new RoleInfo()
					{
						Description = r.Description,
						ProductID = r.ProductID,
						RoleID = r.RoleID,
						RoleName = r.RoleName
					})
				.ToArray();
			return roles;
		}

		///==========================================================================
		/// <summary>
		/// Gets role info for roles in the specified product.
		/// </summary>
		RoleInfo[] IRoleData.GetRoles(RoleFilter filter)
		{
			int? productId = null;

			Logging.Default.Verbose("Reading roles by productID.");
			// A blank product name, or a name that yields no product ID, gives an empty array
			// rather than an exception.
			if (!String.IsNullOrWhiteSpace(filter.ProductName))
			{
				productId = ProductDataProvider.Current.GetProductID(filter.ProductName);
			}
			if (productId.HasValue)
			{
				using var context = new InternalSecurityReadOnlyContext();
				var roles = context.Roles
					.Where(r => r.ProductID == productId.Value)
					.Select(r => new RoleInfo()
						{
							Description = r.Description,
							ProductID = r.ProductID,
							RoleID = r.RoleID,
							RoleName = r.RoleName
						})
					.ToArray();
				return roles;
			}
			else
			{
				return Array.Empty<RoleInfo>();
			}
		}

		///==========================================================================
		/// <summary>
		/// Retrieves the specified role from the current product.
		/// </summary>
		RoleInfo IRoleData.GetRole(int roleID)
		{
			// Blocks on the async lookup. The awaits inside also use ConfigureAwait(false), so
			// finishing them does not need the caller's synchronization context.
			return GetRoleAsync(roleID)
				.ConfigureAwait(false)
				.GetAwaiter()
				.GetResult();
		}

		///==========================================================================
		/// <summary>
		/// Retrieves the specified role from the current product.
		/// </summary>
		async Task<RoleInfo> IRoleData.GetRoleAsync(int roleID)
		{
			return await GetRoleAsync(roleID)
				.ConfigureAwait(false);
		}

		private static async Task<RoleInfo> GetRoleAsync(int roleID)
		{
			int productID = ProductDataProvider.ProductID;
			Logging.Default.Verbose("Reading role by productID and roleID.", productID, roleID);
			using var context = new InternalSecurityReadOnlyContext();
			// The product filter makes a role ID from another product return null, the same as an
			// unknown ID. SingleOrDefault throws if two rows match.
			var role = await context.Roles
				.SingleOrDefaultAsync(r => r.RoleID == roleID
					&& r.ProductID == productID)
				.ConfigureAwait(false);
			if (role == null)
			{
				return null;
			}
			var roleInfo = new RoleInfo()
				{
					Description = role.Description,
					ProductID = role.ProductID,
					RoleID = role.RoleID,
					RoleName = role.RoleName
				};
			return roleInfo;
		}

		///==========================================================================
		/// <summary>
		/// Creates a role in the current product.
		/// </summary>
		RoleInfo IRoleData.CreateRole(string roleName)
		{
			// CreateRole passes 0 as the role ID, the value SaveRole forwards for a new role. The
			// SaveRole overloads pass the existing ID instead.
			return SaveRole(0, ProductDataProvider.ProductID, roleName, null);
		}

		///==========================================================================
		/// <summary>
		/// Creates a role in the current product.
		/// </summary>
		RoleInfo IRoleData.CreateRole(string roleName, string description)
		{
			return SaveRole(0, ProductDataProvider.ProductID, roleName, description);
		}

		///==========================================================================
		/// <summary>
		/// Saves an existing role in the current product.
		/// </summary>
		RoleInfo IRoleData.SaveRole(int roleID, string roleName)
		{
			return SaveRole(roleID, ProductDataProvider.ProductID, roleName, null);
		}

		///==========================================================================
		/// <summary>
		/// Saves an existing role in the current product.
		/// </summary>
		RoleInfo IRoleData.SaveRole(int roleID, string roleName, string description)
		{
			return SaveRole(roleID, ProductDataProvider.ProductID, roleName, description);
		}

		///==========================================================================
		/// <summary>
		/// Retrieves the roleID for the given role name.
		/// </summary>
		int? IRoleData.GetRoleID(string roleName)
		{
			return GetRoleID(roleName, ProductDataProvider.ProductID);
		}

		///==========================================================================
		/// <summary>
		/// Deletes a role in the current product.
		/// </summary>
		void IRoleData.DeleteRole(string roleName)
		{
			throw new NotImplementedException();
		}

		///==========================================================================
		/// <summary>
		/// Deletes a role in the current product.
		/// </summary>
		void IRoleData.DeleteRole(int roleID)
		{
			throw new NotImplementedException();
		}

		///==========================================================================
		/// <summary>
		/// Gets all users who are enabled and have access to the role in the current product.
		/// </summary>
		UserInfo[] IRoleData.GetEnabledUsers(int roleID)
		{
			// Unlike GetUsers(int), this filter also limits the users to the current product.
			int productID = ProductDataProvider.ProductID;

			Logging.Default.Verbose($"Reading users by roleID {roleID} and productID {productID}.");
			return UserDataProvider.Current.GetUsers(new UserFilter()
				{
					RoleID = roleID,
					ProductID = productID
				});
		}

		///==========================================================================
		/// <summary>
		/// Retrieves users who have access to the specified role, whether the user is enabled or
		/// not.
		/// </summary>
		UserInfo[] IRoleData.GetUsers(int roleID)
		{
			Logging.Default.Verbose("Reading users by roleID.", roleID);
			string productName = ProductDataProvider.ProductName;

			return UserDataProvider.Current.GetUsers(new UserFilter()
				{
					RoleID = roleID
				});
		}

		///==========================================================================
		/// <summary>
		/// Retrieves users who have access to the specified role, whether the user is enabled or
		/// not, ignore security rights of the session user.
		/// </summary>
		public UserInfo[] GetUsersUnrestricted(int roleID)
		{
			Logging.Default.Verbose("Reading users by roleID Unrestricted.", roleID);
			return UserDataProvider.Current.GetUsersUnrestricted(new UserFilter()
				{
					RoleID = roleID
				});
		}

		///==========================================================================
		/// <summary>
		/// Retrieves users who have access to the specified role, whether the user is enabled or
		/// not.
		/// </summary>
		UserInfo[] IRoleData.GetUsers(string roleName)
		{
			// The name is resolved within the current product only. An unknown name throws
			// ArgumentException instead of returning an empty array.
			int? roleID = (this as IRoleData).GetRoleID(roleName);
			if (!roleID.HasValue)
			{
				throw new ArgumentException("Unrecognized role name '{0}'.", roleName);
			}
			return (this as IRoleData).GetUsers(roleID.Value);
		}

		///==========================================================================
		/// <summary>
		/// Internal interface method for GetRoleID.
		/// </summary>
		int? IRoleDataInternal.GetRoleID(string roleName, int productID)
		{
			return GetRoleID(roleName, productID);
		}

		///==========================================================================
		/// <summary>
		/// Retrieves users who have access to the specified role, whether the user is enabled or
		/// not, ignore security rights of the session user.
		/// </summary>
		public UserInfo[] GetUsersUnrestricted(string roleName)
		{
			int? roleID = (this as IRoleData).GetRoleID(roleName);
			if (!roleID.HasValue)
			{
				throw new ArgumentException("Unrecognized role name '{0}'.", roleName);
			}
			return (this as IRoleData).GetUsersUnrestricted(roleID.Value);
		}

		#endregion
		#region IRoleOptions implementation

		///==========================================================================
		/// <summary>
		/// Gets the session timeout for the specified role name.
		/// </summary>
		int IRoleOptions.GetSessionTimeout(int roleID)
		{
			Logging.Default.Verbose("Reading session timeout by roleID.", roleID);
			using var context = new InternalSecurityReadOnlyContext();
			// Row 0 holds the default timeout, as GetSessionTimeoutDefault reads it. For a
			// positive roleID, sorting descending puts the role's own row ahead of row 0. For
			// example, roleID 7 gets row 7's timeout when that row exists and row 0's otherwise.
			// First throws if neither row exists.
			int[] roleIDs = { 0, roleID };
			var roleOptions = context
				.RoleOptions
				.Where(r => roleIDs.Contains(r.RoleID))
				.OrderByDescending(r => r.RoleID)
				.First();
			return roleOptions.SessionTimeout;
		}

		///==========================================================================
		/// <summary>
		/// Sets the session timeout for the specified role name.
		/// </summary>
		void IRoleOptions.SetSessionTimeout(int roleID, int sessionTimeout)
		{
			Logging.Default.Verbose($"Updating session timeout for roleID {roleID}.");
			using var context = new InternalSecurityContext();
			context.RoleOptionsUpdateSessionTimeoutAsync(roleID, sessionTimeout)
				.GetAwaiter()
				.GetResult();
		}

		///==========================================================================
		/// <summary>
		/// Gets the default session timeout.
		/// </summary>
		int IRoleOptions.GetSessionTimeoutDefault()
		{
			Logging.Default.Verbose("Reading session timeout default.");
			using var context = new InternalSecurityReadOnlyContext();
			// Single throws when the row with role ID 0 is missing or duplicated.
			var roleOptions = context
				.RoleOptions
				.Single(r => r.RoleID == 0);
			return roleOptions.SessionTimeout;
		}

		///==========================================================================
		/// <summary>
		/// Sets the default session timeout.
		/// </summary>
		void IRoleOptions.SetSessionTimeoutDefault(int sessionTimeout)
		{
			Logging.Default.Verbose("Updating session timeout default.");
			using var context = new InternalSecurityContext();
			context.RoleOptionsUpdateSessionTimeoutDefaultAsync(sessionTimeout)
				.GetAwaiter()
				.GetResult();
		}

		#endregion
		#region IRoleLicensing implementation

		///==========================================================================
		/// <summary>
		/// Gets the number of allowed sessions
		/// of users in a role.
		/// </summary>
		int IRoleLicensing.GetRoleLicenseCount(int roleID)
		{
			Logging.Default.Verbose($"Retrieving license count for roleID {roleID}.");
			var license = License.Current;
			RoleLicense roleLicense = null;
			// -1 is returned when there is no current license, the role is not in this product,
			// the license has no entry for the role name, or that entry sets no simultaneous
			// limit.
			if (license != null)
			{
				var roleInfo = (this as IRoleData).GetRole(roleID);
				if (roleInfo != null)
				{
					roleLicense = license.GetRoleLicense(roleInfo.RoleName);
				}
			}
			if (roleLicense != null)
			{
				if (roleLicense.SimultaneousLicenses.HasValue)
				{
					return roleLicense.SimultaneousLicenses.Value;
				}
			}
			return -1;
		}

		///==========================================================================
		/// <summary>
		/// Gets the number of currently open sessions
		/// by users in a role.
		/// </summary>
		int IRoleLicensing.GetRoleUsedLicenseCount(int roleID)
		{
			Logging.Default.Verbose($"Retrieving used license count for roleID {roleID}.");
			using var context = new InternalSecurityContext();
			// Sessions are summed over every row for the role. With no rows the sum is null, and
			// the method returns 0.
			long? numInUse = context
				.ActiveSessionRolesLicensings
				.Where(asl => asl.RoleID == roleID)
				.Sum(asl => asl.Sessions);
			return (int)(numInUse.GetValueOrDefault());
		}

		#endregion

		private RoleInfo SaveRole(int roleID, int productID, string roleName, string description)
		{
			// Blank or whitespace-only descriptions are stored as null so that no empty text is
			// kept.
			if (String.IsNullOrWhiteSpace(description))
			{
				description = null;
			}

			Logging.Default.Verbose("Creating role.", roleID, productID, roleName, description);
			using var context = new InternalSecurityContext();
			// The call returns the ID of the inserted or updated row. The role is then re-read by
			// that ID so the result shows what the database holds. Single throws if that row
			// cannot be found.
			int role_id = context.RolesInsertOrUpdateAsync(roleID, productID, roleName, description)
				.GetAwaiter()
				.GetResult();
			var role = context
				.Roles
				.Where(r => r.RoleID == role_id)
				.Select(r => new RoleInfo()
				{
					Description = r.Description,
					ProductID = r.ProductID,
					RoleID = r.RoleID,
					RoleName = r.RoleName
				})
				.Single();
			return role;
		}

		private int? GetRoleID(string roleName, int productID)
		{
			Logging.Default.Verbose("Reading role ID by name.", roleName);
			using var context = new InternalSecurityReadOnlyContext();
			// SingleOrDefault throws if the product has two roles with this name. No match gives
			// null.
			var role = context
				.Roles
				.Where(r => r.RoleName == roleName && r.ProductID == productID)
				.SingleOrDefault();
			return (role == null ? null : (int?)role.RoleID);
		}
	}
}
