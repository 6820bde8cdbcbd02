/*
 * Loads permission set files once, at construction, for each role of the current product plus
 * Default, and caches them by role name. A role's effective permissions are a copy of its cached
 * set with each revoked permission stored for that role in the database passed to Revoke.
 * RevokePermissions replaces that stored revoked list. Roles whose file fails to load are logged
 * and later get an empty set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Meltavex.Common.Configuration;
using Meltavex.Instrumentation;
using Meltavex.Security.Data.Internal;

namespace Meltavex.Security
{
	public class RolePermissionsProvider : IRolePermissions
	{
		#region Public implementation

		///==========================================================================
		/// <summary>
		/// Current role permissions provider.
		/// </summary>
		public static IRolePermissions Current = new RolePermissionsProvider();

		///==========================================================================
		/// <summary>
		/// Default constructor for unit tests.
		/// </summary>
		internal RolePermissionsProvider()
			: this(new PermissionSetFileLoader())
		{
		}

		///==========================================================================
		/// <summary>
		/// Constructor that takes the specified loader.
		/// </summary>
		public RolePermissionsProvider(IPermissionSetLoader loader)
		{
			var permissions = new Dictionary<string, PermissionSet>();
			Logging.Default.Verbose("Reading roles by productID.");
			using var context = new InternalSecurityReadOnlyContext();
			var roles = context
				.Roles
				.Where(r => r.ProductID == ProductDataProvider.ProductID)
				.ToArray();

			// Load all available permissions
			var roleNames = new List<string>();
			foreach (var role in roles)
			{
				roleNames.Add(role.RoleName);
			}
			// Default is appended after the product's roles so GetDefaultPermissions has an entry;
			// if a product role is itself named Default, it is loaded twice and the indexer
			// assignment overwrites rather than throwing on a duplicate key.
			roleNames.Add("Default");
			foreach (var roleName in roleNames)
			{
				try
				{
					var permSet = loader.LoadPermissionSet(roleName);
					// The set's own Name must match the requested name ignoring case, e.g. a set
					// named admin is accepted for Admin, one named Auditor is rejected.
					if (String.Compare(permSet.Name, roleName, ignoreCase: true) != 0)
					{
						throw new ApplicationException(
							$"Loaded permission set name ({permSet.Name}) does not match expected role name ({roleName}).");
					}
					permissions[roleName] = permSet;
				}
				catch (Exception ex)
				{
					// Any failure for one name, whether the load itself, a null result or the name
					// mismatch, is logged and skipped, so construction continues and that role has
					// no cache entry.
					Logging.Default.Error("Unable to load permissions for role.", ErrorSeverity.Medium,
						ex, new LoggingContext.RoleContext()
						{
							RoleName = roleName
						});
				}
			}
			RolePermissions = permissions;
		}

		///==========================================================================
		/// <summary>
		/// Gets the permissions associated with the specified role.
		/// </summary>
		PermissionSet IRolePermissions.GetPermissions(int roleID)
		{
			// Blocks the caller until the async path completes; GetResult rethrows the original
			// exception, such as the ArgumentException for an unknown role.
			return GetPermissionsAsync(roleID)
				.ConfigureAwait(false)
				.GetAwaiter()
				.GetResult();
		}

		///==========================================================================
		/// <summary>
		/// Gets the permissions associated with the specified role.
		/// </summary>
		async Task<PermissionSet> IRolePermissions.GetPermissionsAsync(int roleID)
		{
			return await GetPermissionsAsync(roleID)
				.ConfigureAwait(false);
		}

		private async Task<PermissionSet> GetPermissionsAsync(int roleID)
		{
			Logging.Default.Verbose(string.Format("Reading permissions for role {0}.", roleID));
			// Available permissions come first, so an unknown role throws before revoked rows are
			// queried; e.g. a cached set with A, B and C and a revoked row for B gets Revoke(B) on
			// the copy.
			PermissionSet permSet = await GetAvailablePermissionsAsync(roleID)
				.ConfigureAwait(false);
			var revokedPermissions = await GetRevokedPermissionsAsync(roleID)
				.ConfigureAwait(false);
			foreach (var revokedPermissionInfo in revokedPermissions)
			{
				permSet.Revoke(revokedPermissionInfo.Permission);
			}
			return permSet;
		}

		///==========================================================================
		/// <summary>
		/// Gets the default permissions.
		/// </summary>
		PermissionSet IRolePermissions.GetDefaultPermissions()
		{
			Logging.Default.Verbose("Reading default permissions.");
			string roleName = "Default";
			// A missing Default entry, for example after its file failed to load, yields a new
			// empty set instead of an exception.
			if (!RolePermissions.ContainsKey(roleName))
			{
				return new PermissionSet();
			}
			return RolePermissions[roleName].Clone();
		}

		///==========================================================================
		/// <summary>
		/// Gets the available permissions associated with the specified role.
		/// no revoked permissions are defined.
		/// </summary>
		PermissionSet IRolePermissions.GetAvailablePermissions(int roleID)
		{
			return GetAvailablePermissionsAsync(roleID)
				.ConfigureAwait(false)
				.GetAwaiter()
				.GetResult();
		}

		///==========================================================================
		/// <summary>
		/// Gets the available permissions associated with the specified role.
		/// no revoked permissions are defined.
		/// </summary>
		async Task<PermissionSet> IRolePermissions.GetAvailablePermissionsAsync(int roleID)
		{
			return await GetAvailablePermissionsAsync(roleID)
				.ConfigureAwait(false);
		}

		private async Task<PermissionSet> GetAvailablePermissionsAsync(int roleID)
		{
			Logging.Default.Verbose($"Reading available permissions by roleID {roleID}.");
			var role = await RoleDataProvider.Current.GetRoleAsync(roleID)
				.ConfigureAwait(false);
			// The role lookup is limited to the current product, so an ID from another product is
			// rejected; a known role without a loaded file gets an empty set.
			if (role == null)
			{
				throw new ArgumentException(
					$"There is no role with ID {roleID} in this product.");
			}
			if (!RolePermissions.ContainsKey(role.RoleName))
			{
				return new PermissionSet();
			}
			return RolePermissions[role.RoleName].Clone();
		}

		///==========================================================================
		/// <summary>
		/// Revokes the specified permissions for the specified role.
		/// </summary>
		void IRolePermissions.RevokePermissions(int roleID, string[] permissions)
		{
			Logging.Default.Verbose($"Revoking permissions for roleID {roleID}.");
			using (var context = new InternalSecurityContext())
			using (var transaction = context.Database.BeginTransaction())
			{
				// Existing revocations are deleted and the new list inserted in one transaction;
				// an empty array clears them, and if any insert throws, the uncommitted
				// transaction is disposed and the old list stays.
				context.RevokedPermissionsDeleteAsync(roleID)
					.GetAwaiter()
					.GetResult();
				foreach (var permission in permissions)
				{
					context.RevokedPermissionsInsertAsync(roleID, permission)
						.GetAwaiter()
						.GetResult();
				}
				transaction.Commit();
			}
		}

		#endregion
		#region Private implementation

		/// <summary>
		/// Keyed by role name and assigned only by the constructor; lookups return Clone() results,
		/// so revocations act on the returned copy, not the cached entry.
		/// </summary>
		private readonly Dictionary<string, PermissionSet> RolePermissions =
			new Dictionary<string, PermissionSet>(StringComparer.InvariantCultureIgnoreCase);

		private async Task<RevokedPermissionInfo[]> GetRevokedPermissionsAsync(int? roleID)
		{
			Logging.Default.Verbose("Reading revoked permissions by roleID.", roleID);
			using var context = new InternalSecurityContext();
			var permissions = await context
				.RevokedPermissions
				.Where(rp => rp.RoleID == roleID)
				.Select(rp => new RevokedPermissionInfo()
					{
						Permission = rp.Permission,
						RoleID = rp.RoleID
					})
				.ToArrayAsync()
				.ConfigureAwait(false);
			return permissions;
		}

		#endregion
	}
}
