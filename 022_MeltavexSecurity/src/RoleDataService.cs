/*
 * Puts authorization in front of role data, role options, role licensing and role permissions, and
 * serves all four through one remotable object. Role records, options and licensing go to the
 * static source from RoleDataProvider.Current, cast to each interface as needed. Permission sets
 * go to a separate source from RolePermissionsProvider.Current. Most reads call the general
 * authorization check, and changes to roles, session timeouts and permissions demand ManageRoles.
 * Session timeout changes and permission revocations also write audit records built from values
 * read before and after the change.
 */
namespace Meltavex.Security {
    using System;
    using Meltavex.Instrumentation;
    using Meltavex.Security.Extensions;
    using Filters;
    using System.Linq;
    using System.Threading.Tasks;

    public class RoleDataService : MarshalByRefObject, IRoleData, IRoleOptions, IRoleLicensing, IRolePermissions {

        /// <summary>
        /// Both fields are set once at type initialization and shared by all instances. The casts
        /// below throw InvalidCastException unless the object held here also implements
        /// IRoleOptions and IRoleLicensing.
        /// </summary>
        private static IRoleData _RoleData = RoleDataProvider.Current;
        private static IRolePermissions _Permissions = RolePermissionsProvider.Current;

        RoleInfo[] IRoleData.GetRoles() {
            AuthorizationProvider.Current.Authorize();
            return _RoleData.GetRoles();
        }
        RoleInfo[] IRoleData.GetRoles(RoleFilter filter) {
            AuthorizationProvider.Current.Authorize();
            return _RoleData.GetRoles(filter);
        }

        RoleInfo IRoleData.GetRole(int roleID) {
            AuthorizationProvider.Current.Authorize();
            return _RoleData.GetRole(roleID);
        }

        async Task<RoleInfo> IRoleData.GetRoleAsync(int roleID)
        {
            AuthorizationProvider.Current.Authorize();
            // The authorization check runs synchronously when the method is called, before the
            // first await, and ConfigureAwait(false) keeps the continuation off the caller's
            // synchronization context.
            return await _RoleData.GetRoleAsync(roleID).ConfigureAwait(false);
        }

        RoleInfo IRoleData.CreateRole(String roleName) {
            AuthorizationProvider.Current.AuthorizeAppPermission<Permission>(Permission.ManageRoles);
            return _RoleData.CreateRole(roleName);

        }
        RoleInfo IRoleData.CreateRole(String roleName, String description) {
            AuthorizationProvider.Current.AuthorizeAppPermission<Permission>(Permission.ManageRoles);
            return _RoleData.CreateRole(roleName, description);
        }

        RoleInfo IRoleData.SaveRole(int roleID, String roleName) {
            AuthorizationProvider.Current.AuthorizeAppPermission<Permission>(Permission.ManageRoles);
            return _RoleData.SaveRole(roleID, roleName);
        }

        RoleInfo IRoleData.SaveRole(int roleID, String roleName, String description) {
            AuthorizationProvider.Current.AuthorizeAppPermission<Permission>(Permission.ManageRoles);
            return _RoleData.SaveRole(roleID, roleName, description);
        }

        int? IRoleData.GetRoleID(String roleName) {
            AuthorizationProvider.Current.Authorize();
            return _RoleData.GetRoleID(roleName);
        }

        void IRoleData.DeleteRole(String roleName) {
            AuthorizationProvider.Current.AuthorizeAppPermission<Permission>(Permission.ManageRoles);
            _RoleData.DeleteRole(roleName);
        }

        void IRoleData.DeleteRole(int roleID) {
            AuthorizationProvider.Current.AuthorizeAppPermission<Permission>(Permission.ManageRoles);
            _RoleData.DeleteRole(roleID);
        }

        UserInfo[] IRoleData.GetEnabledUsers(int roleID) {
            AuthorizationProvider.Current.Authorize();
            return _RoleData.GetEnabledUsers(roleID);
        }

        UserInfo[] IRoleData.GetUsers(int roleID) {
            AuthorizationProvider.Current.Authorize();
            return _RoleData.GetUsers(roleID);
        }

        UserInfo[] IRoleData.GetUsersUnrestricted(int roleID) {
            AuthorizationProvider.Current.Authorize();
            return _RoleData.GetUsersUnrestricted(roleID);
        }

        UserInfo[] IRoleData.GetUsers(String roleName) {
            AuthorizationProvider.Current.Authorize();
            return _RoleData.GetUsers(roleName);
        }

        UserInfo[] IRoleData.GetUsersUnrestricted(String roleName) {
            AuthorizationProvider.Current.Authorize();
            return _RoleData.GetUsersUnrestricted(roleName);
        }

        int IRoleOptions.GetSessionTimeout(int roleID) {
            AuthorizationProvider.Current.Authorize();
            // _RoleData is typed as IRoleData, so it is cast to IRoleOptions to reach the timeout
            // members.
            return ((IRoleOptions)_RoleData).GetSessionTimeout(roleID);
        }

        void IRoleOptions.SetSessionTimeout(int roleID, int sessionTimeout) {
            AuthorizationProvider.Current.AuthorizeAppPermission<Permission>(Permission.ManageRoles);

            var username = AuthenticationSessionProvider.Current.GetActiveUsersName();
            // The stored value is read first so it can be compared with the request and logged as
            // the old timeout.
            var oldSessionTimeout = ((IRoleOptions) _RoleData).GetSessionTimeout(roleID);

            // Equal values skip both the write and the audit. With a stored 30 and a request of 30
            // nothing happens, while a request of 45 writes 45 and logs old 30, new 45.
            if (oldSessionTimeout != sessionTimeout) {
                ((IRoleOptions) _RoleData).SetSessionTimeout(roleID, sessionTimeout);

                var context = new Meltavex.Instrumentation.Logging.Context();
                // The call goes through the IRoleData interface because the explicit
                // implementation is not reachable on this directly. It repeats the general
                // authorization check before fetching the role name for the audit.
                var roleInfo = ((IRoleData) this).GetRole(roleID);
                context.Add(LoggingContextNames.RoleName, roleInfo.RoleName);
                context.Add(LoggingContextNames.OldSessionTimeOut, oldSessionTimeout.ToString());
                context.Add(LoggingContextNames.NewSessionTimeOut, sessionTimeout.ToString());
                Meltavex.Instrumentation.Logging.Default.Audit("Session Timeout Changed", roleInfo.RoleName, username, context);
            }
        }

        int IRoleOptions.GetSessionTimeoutDefault() {
            // Forwarded without an authorization call, unlike the per-role getter above.
            return ((IRoleOptions)_RoleData).GetSessionTimeoutDefault();
        }

        void IRoleOptions.SetSessionTimeoutDefault(int sessionTimeout) {
            AuthorizationProvider.Current.AuthorizeAppPermission<Permission>(Permission.ManageRoles);
            ((IRoleOptions)_RoleData).SetSessionTimeoutDefault(sessionTimeout);
        }

        int IRoleLicensing.GetRoleUsedLicenseCount(int roleID) {
            AuthorizationProvider.Current.Authorize();
            // Licensing counts come from the same role data source, cast to IRoleLicensing.
            return ((IRoleLicensing)_RoleData).GetRoleUsedLicenseCount(roleID);
        }

        int IRoleLicensing.GetRoleLicenseCount(int roleID) {
            AuthorizationProvider.Current.Authorize();
            return ((IRoleLicensing)_RoleData).GetRoleLicenseCount(roleID);
        }

        PermissionSet IRolePermissions.GetPermissions(int roleID) {
            AuthorizationProvider.Current.Authorize();
            return _Permissions.GetPermissions(roleID);
        }

        async Task<PermissionSet> IRolePermissions.GetPermissionsAsync(int roleID)
        {
            AuthorizationProvider.Current.Authorize();
            return await _Permissions.GetPermissionsAsync(roleID).ConfigureAwait(false);
        }

        PermissionSet IRolePermissions.GetDefaultPermissions() {
            AuthorizationProvider.Current.Authorize();
            return _Permissions.GetDefaultPermissions();
        }
        PermissionSet IRolePermissions.GetAvailablePermissions(int roleID) {
            AuthorizationProvider.Current.Authorize();
            return _Permissions.GetAvailablePermissions(roleID);
        }

        async Task<PermissionSet> IRolePermissions.GetAvailablePermissionsAsync(int roleID)
        {
            AuthorizationProvider.Current.Authorize();
            return await _Permissions.GetAvailablePermissionsAsync(roleID).ConfigureAwait(false);
        }

        void IRolePermissions.RevokePermissions(int roleID, string[] permissions) {
            AuthorizationProvider.Current.AuthorizeAppPermission<Permission>(Permission.ManageRoles);
            // The user name is taken before the data changes and is used for every audit record
            // this call writes.
            var username = AuthenticationSessionProvider.Current.GetActiveUsersName();
            // Permission sets are captured before and after the revoke, so the audit reflects what
            // actually changed rather than the requested list.
            var beforePermSet = _Permissions.GetPermissions(roleID);
            _Permissions.RevokePermissions(roleID, permissions);
            var afterPermSet = _Permissions.GetPermissions(roleID);

            // Each permission held before but missing afterwards produces one Permission Disabled
            // record. For example, before A, B, C and after A, C logs only B. Lookups use Any over
            // the other set, so the cost grows with the product of the two set sizes.
            foreach (string beforePerm in beforePermSet.Permissions) {
                if (!afterPermSet.Permissions.Any(r => r == beforePerm))
                {
                    var context = new Meltavex.Instrumentation.Logging.Context();
                    context.Add(LoggingContextNames.RoleName, beforePermSet.Name);
                    context.Add(LoggingContextNames.Permission, beforePerm);
                    Meltavex.Instrumentation.Logging.Default.Audit("Permission Disabled", beforePermSet.Name, username, context);
                }
            }

            // The reverse pass logs a Permission Enabled record for any permission present
            // afterwards but absent before; with the example above it logs nothing.
            foreach (string afterPerm in afterPermSet.Permissions) {
                if (!beforePermSet.Permissions.Any(r => r == afterPerm))
                {
                    var context = new Meltavex.Instrumentation.Logging.Context();
                    context.Add(LoggingContextNames.RoleName, beforePermSet.Name);
                    context.Add(LoggingContextNames.Permission, afterPerm);
                    Meltavex.Instrumentation.Logging.Default.Audit("Permission Enabled", afterPermSet.Name, username, context);
                }
            }
        }
    }
}
