/*
 * Answers authorization questions for the active session: whether the caller is authenticated, is
 * a given user, is a vendor, or holds a permission, each in sync and async form. Authentication
 * checks go through AuthenticationProvider.Current.ReportActivity, and expired credentials count
 * as a denial. Permission checks build a PermissionSet from the user's roles, or from the defaults
 * when there are none, plus the session's stored permissions. That set is kept in a static cache
 * keyed by session ID, shared by all callers under one lock. A five-minute timer empties the
 * cache, and a single entry is dropped when emergency access adds a permission. Most explicit
 * interface members forward to private methods that do the work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security;
using System.Threading;
using Meltavex.Security;
using Meltavex.Security.Exceptions;
using Meltavex.Security.Extensions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

using Meltavex.Instrumentation;
using Meltavex.Security.Data.Internal;

namespace Meltavex.Security
{
    public class AuthorizationProvider : IAuthorizationInternal, IAuthorization
    {
        #region Static Members

        /// <summary>
        /// Backs Current; the static constructor fills it with a new provider, and the public
        /// setter lets any other IAuthorizationInternal replace it.
        /// </summary>
        private static IAuthorizationInternal _Current;

        /// <summary>
        /// When non-empty, every permission check refuses the user-management permissions listed
        /// below with a SecurityException that names this product.
        /// </summary>
        private static readonly string _DelegatedSecurityProductName;

        /// <summary>
        /// Matched against requested permission strings by their ToString names, ignoring case, but
        /// only when _DelegatedSecurityProductName is non-empty.
        /// </summary>
        private static readonly Permission[] _UserManagementPermissions = [
                Permission.AccessUserAccounts, 
                Permission.AccessUserGroups, 
                Permission.AccessNSSuites, 
                Permission.AccessRoles
                ];

        /// <summary>
        /// Holds the merged role and session permissions per session ID; Guid.Empty is never stored
        /// as a key. Every read and write goes through _PermissionCacheLock, because the timer
        /// callback and request threads touch the dictionary concurrently.
        /// </summary>
        private static readonly Dictionary<Guid, PermissionSet> _PermissionCache = new Dictionary<Guid, PermissionSet>();
        private static readonly object _PermissionCacheLock = new object();
        /// <summary>
        /// Kept in a static field so the periodic ClearPermissionCache callback stays referenced
        /// and scheduled for the life of the process.
        /// </summary>
        private static readonly Timer _PermissionCacheTimer;

        public static IAuthorizationInternal Current
        {
            get { return _Current; }
            set { _Current = value; }
        }

        /// <summary>
        /// Creates the process-wide instance and the timer that empties the permission cache every five minutes, so changed
        /// roles and permissions are picked up.
        /// </summary>
        static AuthorizationProvider()
        {
            _Current = new AuthorizationProvider();
            _PermissionCacheTimer = new Timer(ClearPermissionCache, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
        }
        #endregion

        /// <summary>
        /// Internal; outside the assembly the instance is reached only through Current.
        /// </summary>
        internal AuthorizationProvider()
        {

        }

        #region IAuthorization Interface

        /// <summary>
        /// Reports activity for the ambient caller. A UserCredentialsHaveExpiredException becomes
        /// false, while any other exception propagates to the caller.
        /// </summary>
        bool IAuthorization.IsAuthorized()
        {
            try
            {
                AuthenticationProvider.Current.ReportActivity();
                return true;
            }
            catch (UserCredentialsHaveExpiredException)
            {
                return false;
            }
        }

        async Task<bool> IAuthorization.IsAuthorizedAsync()
        {
            return await IsAuthorizedAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Same rule as IsAuthorized: only expired credentials map to false, and other failures
        /// propagate.
        /// </summary>
        private static async Task<bool> IsAuthorizedAsync()
        {
            try
            {
                await AuthenticationProvider.Current.ReportActivityAsync().ConfigureAwait(false);
                return true;
            }
            catch (UserCredentialsHaveExpiredException)
            {
                return false;
            }
        }


        /// <summary>
        /// Reports activity for the given session ID instead of the ambient one; unlike
        /// IsAuthorized, any exception, including expired credentials, propagates.
        /// </summary>
        void IAuthorizationInternal.Authorize(string sessionID)
        {
            AuthenticationProvider.Current.ReportActivity(sessionID);
        }

        async Task IAuthorizationInternal.AuthorizeAsync(string sessionID)
        {
            await AuthenticationProvider.Current.ReportActivityAsync(sessionID);
        }

        /// <summary>
        /// Obsolete with the error flag set, so code calling these generic overloads fails to
        /// compile; the bodies forward permission.ToString() to the string overloads.
        /// </summary>
        [Obsolete("Use IsPermissionAuthorized(string permission) instead", true)]
        bool IAuthorization.IsPermissionAuthorized<TPermissionType>(TPermissionType permission)
        {
            return IsPermissionAuthorized(permission.ToString());
        }

        [Obsolete("Use IsPermissionAuthorizedAsync(string permission) instead", true)]
        Task<bool> IAuthorization.IsPermissionAuthorizedAsync<TPermissionType>(TPermissionType permission)
        {
            return IsPermissionAuthorizedAsync(permission.ToString());
        }

        [Obsolete("Use IsPermissionAuthorized(string permission, int userID) instead", true)]
        bool IAuthorization.IsPermissionAuthorized<TPermissionType>(TPermissionType permission, int userID)
        {
            return IsPermissionAuthorized(permission.ToString(), userID);
        }

        [Obsolete("use IsPermissionAuthorizedAsync(string permission, int userID) instead", true)]
        Task<bool> IAuthorization.IsPermissionAuthorizedAsync<TPermissionType>(TPermissionType permission, int userID)
        {
            return IsPermissionAuthorizedAsync(permission.ToString(), userID);
        }

        /// <summary>
        /// Inside the class, this unqualified call binds to the private IsPermissionAuthorized, not
        /// back to this explicit interface member, so there is no recursion; the other forwarding
        /// members below work the same way.
        /// </summary>
        bool IAuthorization.IsPermissionAuthorized(string permission)
        {
            return IsPermissionAuthorized(permission);
        }

        async Task<bool> IAuthorization.IsPermissionAuthorizedAsync(string permission)
        {
            return await IsPermissionAuthorizedAsync(permission).ConfigureAwait(false);
        }

        /// <summary>
        /// Turns a false from IsAuthorized into a SecurityException. The cast to IAuthorization is
        /// needed to reach the explicit implementation.
        /// </summary>
        void IAuthorization.Authorize()
        {
            if (!((IAuthorization)this).IsAuthorized()) throw new SecurityException("Only authenticated users can perform this operation.");
        }

        async Task IAuthorization.AuthorizeAsync()
        {
            await AuthorizeAsync().ConfigureAwait(false);
        }
        private async Task AuthorizeAsync()
        {
            if (!await IsAuthorizedAsync().ConfigureAwait(false)) throw new SecurityException("Only authenticated users can perform this operation.");
        }


        /// <summary>
        /// Passes only when the active session belongs to userID. For example, a session for user 7
        /// asked to authorize user 9 throws, and the message names the logged-in user.
        /// </summary>
        void IAuthorization.AuthorizeUser(int userID)
        {
            AuthenticationSession session = AuthenticationSessionProvider.Current.GetActiveSession();

            if (!session.UserInformation.UserID.Equals(userID))
                throw new SecurityException($"You are currently logged in as {session.UserInformation.UserName} and you are not allowed to perform this operation.");
        }

        async Task IAuthorization.AuthorizeUserAsync(int userID)
        {
            await AuthorizeUserAsync(userID).ConfigureAwait(false);

        }

        private static async Task AuthorizeUserAsync(int userID)
        {
            AuthenticationSession session = await AuthenticationSessionProvider.Current.GetActiveSessionAsync().ConfigureAwait(false);

            if (!session.UserInformation.UserID.Equals(userID))
                throw new SecurityException($"You are currently logged in as {session.UserInformation.UserName} and you are not allowed to perform this operation.");
        }

        [Obsolete("Use AuthorizePermission(string permission) instead", true)]
        void IAuthorization.AuthorizePermission<TPermissionType>(TPermissionType permission)
        {
            this.AuthorizePermission(permission.ToString());
        }

        [Obsolete("Use AuthorizeAnyPermissionsAsync(string[] permissions) instead", true)]
        Task IAuthorization.AuthorizeAnyPermissionsAsync<TPermissionType>(TPermissionType[] permissions)
        {
            return AuthorizeAnyPermissionsAsync(permissions.Select(x => x.ToString()).ToArray());
        }

        [Obsolete("Use AuthorizeAnyPermissions(string[] permissions) instead", true)]
        void IAuthorization.AuthorizeAnyPermissions<TPermissionType>(TPermissionType[] permissions)
        {
            this.AuthorizeAnyPermissions(permissions.Select(x => x.ToString()).ToArray());
        }

        [Obsolete("Use AuthorizePermissionAsync(string permission) instead", true)]
        Task IAuthorization.AuthorizePermissionAsync<TPermissionType>(TPermissionType permission)
        {
            return AuthorizePermissionAsync(permission.ToString());
        }


        /// <summary>
        /// Reads the permissions through the session cache and returns the result of Clone, not the
        /// cached instance itself.
        /// </summary>
        PermissionSet IAuthorization.GetPermissions()
        {
            AuthenticationSession session = AuthenticationSessionProvider.Current.GetActiveSession();

            return GetPermissions(session.UserInformation.UserID, session.SessionID).Clone();
        }

        async Task<PermissionSet> IAuthorization.GetPermissionsAsync()
        {
            return await GetPermissionsAsync().ConfigureAwait(false);
        }

        private async Task<PermissionSet> GetPermissionsAsync()
        {
            AuthenticationSession session = await AuthenticationSessionProvider.Current.GetActiveSessionAsync().ConfigureAwait(false);

            return (await GetPermissionsAsync(session.UserInformation.UserID, session.SessionID).ConfigureAwait(false)).Clone();
        }

        /// <summary>
        /// Returns early if the session already holds BreakTheGlass, so a repeat request neither
        /// adds the permission again nor writes another audit entry.
        /// </summary>
        void IAuthorization.RequestEmergencyAccess()
        {
            if (((IAuthorization)this).IsAppPermissionAuthorized(Permission.BreakTheGlass)) return;

            AuthenticationSession session = AuthenticationSessionProvider.Current.GetActiveSession();

            AuthenticationSessionProvider.Current.AddPermission(Permission.BreakTheGlass.ToString());

            Logging.Default.Audit("Emergency Access", "Granted Emergency Access to user.", session.UserInformation.UserName);

            // Drops only this session's cached set, so the next check reloads the session
            // permissions and sees BreakTheGlass; without this the grant would stay invisible
            // until the five-minute clear.
            lock (_PermissionCacheLock)
            {
                _PermissionCache.Remove(session.SessionID);
            }
        }

        async Task IAuthorization.RequestEmergencyAccessAsync()
        {
            await RequestEmergencyAccessAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Same steps as the synchronous version, with the check, session lookup and permission add
        /// awaited.
        /// </summary>
        private async Task RequestEmergencyAccessAsync()
        {
            if (await ((IAuthorization)this).IsAppPermissionAuthorizedAsync(Permission.BreakTheGlass).ConfigureAwait(false)) return;

            AuthenticationSession session = await AuthenticationSessionProvider.Current.GetActiveSessionAsync().ConfigureAwait(false);

            await AuthenticationSessionProvider.Current.AddPermissionAsync(Permission.BreakTheGlass.ToString()).ConfigureAwait(false);

            Logging.Default.Audit("Emergency Access", "Granted Emergency Access to user.", session.UserInformation.UserName);

            lock (_PermissionCacheLock)
            {
                _PermissionCache.Remove(session.SessionID);
            }
        }

        /// <summary>
        /// Requires an authenticated caller through Current.Authorize. When a session is returned,
        /// it loads that session's user and throws AuthenticationException unless IsVendor is set.
        /// </summary>
        public void AuthorizeVendor()
        {
            // Make sure user is authorized
            Current.Authorize();

            bool isVendor = false;
            AuthenticationSession session = AuthenticationSessionProvider.Current.GetActiveSession();
            if (session is not null)
            {
                int userID = session.UserInformation.UserID;
                // Check if user is Vendor
                UserInfo user = ((IUserData)UserDataProvider.Current).GetUser(userID);
                if (user.IsVendor)
                    isVendor = true;
                if (!isVendor)
                    throw new AuthenticationException("User not authorized to perform this operation");
            }
        }

        /// <summary>
        /// Async counterpart of AuthorizeVendor with the same order: authenticate, read the
        /// session, load the user, check IsVendor.
        /// </summary>
        public async Task AuthorizeVendorAsync()
        {
            // Make sure user is authorized
            await Current.AuthorizeAsync().ConfigureAwait(false);

            bool isVendor = false;
            AuthenticationSession session = await AuthenticationSessionProvider.Current.GetActiveSessionAsync().ConfigureAwait(false);
            if (session is not null)
            {
                int userID = session.UserInformation.UserID;
                // Check if user is Vendor
                UserInfo user = await ((IUserData)UserDataProvider.Current).GetUserAsync(userID).ConfigureAwait(false);
                if (user.IsVendor)
                    isVendor = true;
                if (!isVendor)
                    throw new AuthenticationException("User not authorized to perform this operation");
            }
        }


        bool IAuthorization.IsPermissionAuthorized(string permission, int userID)
        {
            return IsPermissionAuthorized(permission, userID);
        }

        async Task<bool> IAuthorization.IsPermissionAuthorizedAsync(string permission, int userID)
        {
            return await IsPermissionAuthorizedAsync(permission, userID).ConfigureAwait(false);
        }

        void IAuthorization.AuthorizePermission(string permission)
        {
            AuthorizePermission(permission);
        }

        async Task IAuthorization.AuthorizePermissionAsync(string permission)
        {
            await AuthorizePermissionAsync(permission).ConfigureAwait(false);
        }

        void IAuthorization.AuthorizeAnyPermissions(string[] permissions)
        {
            AuthorizeAnyPermissions(permissions);
        }

        async Task IAuthorization.AuthorizeAnyPermissionsAsync(string[] permissions)
        {
            await AuthorizeAnyPermissionsAsync(permissions).ConfigureAwait(false);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Fetches a session's permission set or builds it. On a cache miss it merges the
        /// permissions of every role of userID, then, for a real session ID, merges that session's
        /// rows from ActiveSessionPermissions and stores the result. For example, a user with roles
        /// A and B in session S gets A merged with B plus S's session permissions, cached under S.
        /// A call with Guid.Empty recomputes every time and never includes session rows.
        /// </summary>
        private PermissionSet GetPermissions(int userID, Guid sessionID)
        {
            PermissionSet permissions = null;

            // The lock covers only the lookup and the store, and the database work runs unlocked.
            // Two threads that miss at the same time may each build a set, and the later store is
            // the one kept.
            lock (_PermissionCacheLock)
            {
                _PermissionCache.TryGetValue(sessionID, out permissions);
            }

            if (permissions == null)
            {
                permissions = new PermissionSet();

                RoleInfo[] roles = UserDataProvider.Current.GetAllRoles(userID);

                // With no roles at all, the user falls back to RolePermissionsProvider's default
                // permissions; with one or more roles, the defaults are not merged.
                if (roles.Length != 0)
                {
                    foreach (RoleInfo role in roles)
                    {
                        permissions.Merge(RolePermissionsProvider.Current.GetPermissions(role.RoleID));
                    }
                }
                else
                {
                    permissions.Merge(RolePermissionsProvider.Current.GetDefaultPermissions());
                }

                // Session-specific grants, such as the BreakTheGlass added by
                // RequestEmergencyAccess, are loaded only for a real session ID.
                if (sessionID != Guid.Empty)
                {
                    PermissionSet sessionPermissions = new PermissionSet();

                    // Uses a fresh context for each load, disposed as soon as the session rows are
                    // read into an array.
                    using (var db = new InternalSecurityContext())
                    {
                        sessionPermissions.Permissions = [.. db.ActiveSessionPermissions.Where(permission => (permission.SessionID == sessionID)).Select(p => p.Permission)];
                    }

                    permissions.Merge(sessionPermissions);
                }

                // Only sets tied to a real session ID are cached; Guid.Empty results are rebuilt
                // on every call.
                if (sessionID != Guid.Empty)
                {
                    lock (_PermissionCacheLock)
                    {
                        _PermissionCache[sessionID] = permissions;
                    }
                }
            }

            return permissions;
        }

        /// <summary>
        /// Async twin of GetPermissions with the same cache rules. Role permissions are awaited one
        /// role at a time, while the default permissions are still read synchronously.
        /// </summary>
        private async Task<PermissionSet> GetPermissionsAsync(int userID, Guid sessionID)
        {
            PermissionSet permissions;

            lock (_PermissionCacheLock)
            {
                _PermissionCache.TryGetValue(sessionID, out permissions);
            }

            if (permissions == null)
            {
                permissions = new PermissionSet();

                RoleInfo[] roles = await UserDataProvider.Current.GetAllRolesAsync(userID).ConfigureAwait(false);

                if (roles.Length != 0)
                {
                    foreach (RoleInfo role in roles)
                    {
                        PermissionSet rolePermissions = await RolePermissionsProvider.Current.GetPermissionsAsync(role.RoleID).ConfigureAwait(false);

                        permissions.Merge(rolePermissions);
                    }
                }
                else
                {
                    permissions.Merge(RolePermissionsProvider.Current.GetDefaultPermissions());
                }

                if (sessionID != Guid.Empty)
                {
                    PermissionSet sessionPermissions = new PermissionSet();

                    using (var db = new InternalSecurityContext())
                    {
                        sessionPermissions.Permissions = await db.ActiveSessionPermissions.Where(permission => (permission.SessionID == sessionID)).Select(p => p.Permission).ToArrayAsync().ConfigureAwait(false);
                    }

                    permissions.Merge(sessionPermissions);
                }

                if (sessionID != Guid.Empty)
                {
                    lock (_PermissionCacheLock)
                    {
                        _PermissionCache[sessionID] = permissions;
                    }
                }
            }

            return permissions;
        }

        /// <summary>
        /// Timer callback that ignores its state argument and empties the whole cache, so every
        /// session rebuilds its set on its next check.
        /// </summary>
        private static void ClearPermissionCache(object state)
        {
            lock (_PermissionCacheLock)
            {
                _PermissionCache.Clear();
            }
        }

        /// <summary>
        /// Refuses delegated user-management permissions first. It then grants everything to system
        /// sessions without reading roles, and otherwise checks the cached set of the active
        /// session.
        /// </summary>
        private async Task<bool> IsPermissionAuthorizedAsync(string permission)
        {
            if (!String.IsNullOrEmpty(_DelegatedSecurityProductName))
            {
                if (Array.Exists(_UserManagementPermissions, ump => string.Equals(ump.ToString(), permission, StringComparison.InvariantCultureIgnoreCase)))
                {
                    throw new SecurityException(string.Format("Unable to perform this operation, security has been delegated to {0}.  You will need to perform this operation in the {0} product  .", _DelegatedSecurityProductName));
                }
            }

            AuthenticationSession session = await AuthenticationSessionProvider.Current.GetActiveSessionAsync().ConfigureAwait(false);

            if (session.UserInformation.IsSystem)
            {
                return true;
            }

            return (await GetPermissionsAsync(session.UserInformation.UserID, session.SessionID).ConfigureAwait(false)).IsAuthorized(permission);
        }

        /// <summary>
        /// Synchronous counterpart of the method above. The delegation check runs before the
        /// session is read, so it throws even for system users.
        /// </summary>
        private bool IsPermissionAuthorized(string permission)
        {
            if (!String.IsNullOrEmpty(_DelegatedSecurityProductName))
            {
                if (Array.Exists(_UserManagementPermissions, ump => string.Equals(ump.ToString(), permission, StringComparison.InvariantCultureIgnoreCase)))
                {
                    throw new SecurityException(string.Format("Unable to perform this operation, security has been delegated to {0}.  You will need to perform this operation in the {0} product  .", _DelegatedSecurityProductName));
                }
            }

            AuthenticationSession session = AuthenticationSessionProvider.Current.GetActiveSession();

            if (session.UserInformation.IsSystem)
            {
                return true;
            }

            return GetPermissions(session.UserInformation.UserID, session.SessionID).IsAuthorized(permission);
        }

        /// <summary>
        /// Checks a named user rather than the caller, by looking up that user's active session ID
        /// and checking that session's set. No IsSystem shortcut applies here. If the lookup yields
        /// Guid.Empty, the set comes from roles or defaults only and is not cached.
        /// </summary>
        private bool IsPermissionAuthorized(string permission, int userID)
        {
            if (!String.IsNullOrEmpty(_DelegatedSecurityProductName))
            {
                if (Array.Exists(_UserManagementPermissions, ump => string.Equals(ump.ToString(), permission, StringComparison.InvariantCultureIgnoreCase)))
                {
                    throw new SecurityException(string.Format("Unable to perform this operation, security has been delegated to {0}.  You will need to perform this operation in the {0} product  .", _DelegatedSecurityProductName));
                }
            }

            Guid sessionID = AuthenticationSessionProvider.Current.GetActiveSessionIDByUserID(userID);

            return GetPermissions(userID, sessionID).IsAuthorized(permission);
        }

        /// <summary>
        /// Async form with the same lookup and caching behaviour.
        /// </summary>
        private async Task<bool> IsPermissionAuthorizedAsync(string permission, int userID)
        {
            if (!String.IsNullOrEmpty(_DelegatedSecurityProductName))
            {
                if (Array.Exists(_UserManagementPermissions, ump => string.Equals(ump.ToString(), permission, StringComparison.InvariantCultureIgnoreCase)))
                {
                    throw new SecurityException(string.Format("Unable to perform this operation, security has been delegated to {0}.  You will need to perform this operation in the {0} product  .", _DelegatedSecurityProductName));
                }
            }

            Guid sessionID = await AuthenticationSessionProvider.Current.GetActiveSessionIDByUserIDAsync(userID).ConfigureAwait(false);

            return (await GetPermissionsAsync(userID, sessionID).ConfigureAwait(false)).IsAuthorized(permission);
        }

        /// <summary>
        /// Throws with the user name and the missing permission when the check returns false; a
        /// delegated user-management permission throws earlier, from the check itself.
        /// </summary>
        private void AuthorizePermission(string permission)
        {
            if (!IsPermissionAuthorized(permission))
            {
                throw new SecurityException(string.Format("User {0} does not have the necessary permissions to perform this operation ({1}).", AuthenticationSessionProvider.Current.GetActiveSession().UserInformation.UserName, permission));
            }
        }

        /// <summary>
        /// Async check; on denial the message names the user and the permission.
        /// </summary>
        private async Task AuthorizePermissionAsync(string permission)
        {
            if (!await IsPermissionAuthorizedAsync(permission).ConfigureAwait(false))
            {
                throw new SecurityException($"User {AuthenticationSessionProvider.Current.GetActiveSession().UserInformation.UserName} does not have the necessary permissions to perform this operation ({permission}).");
            }
        }

        /// <summary>
        /// Passes as soon as one permission is granted and skips the rest, while an empty array
        /// grants nothing and throws. For example, with ["A", "B"] and only B held, A is checked
        /// and fails, then B succeeds. A delegated user-management permission reached before a
        /// granted one throws the delegation error instead.
        /// </summary>
        private void AuthorizeAnyPermissions(string[] permissions)
        {
            bool permissionFound = false;

            foreach (string p in permissions)
            {
                if (IsPermissionAuthorized(p))
                {
                    permissionFound = true;
                    break;
                }
            }

            if (!permissionFound)
            {
                // Adds the active user's information and the space-separated permission names,
                // such as "A B", to the exception's Data under the logging keys, so logs record
                // what was requested.
                string permissionsString = string.Join(" ", permissions);
                throw new SecurityException("User does not have any of the necessary permissions to perform the specified operations.")
                {
                    Data =
                    {
                        [LoggingContextNames.User] = AuthenticationSessionProvider.Current.GetActiveSession().UserInformation,
                        [LoggingContextNames.Permissions] = permissionsString
                    }
                };
            }
        }


        /// <summary>
        /// Async version; the session is awaited before throwing, so the Data entries carry its
        /// user information.
        /// </summary>
        private async Task AuthorizeAnyPermissionsAsync(string[] permissions)
        {
            bool permissionFound = false;

            foreach (string p in permissions)
            {
                if (await IsPermissionAuthorizedAsync(p).ConfigureAwait(false))
                {
                    permissionFound = true;
                    break;
                }
            }

            if (!permissionFound)
            {
                string permissionsString = string.Join(" ", permissions);
                string exMsg = "User does not have any of the necessary permissions to perform the specified operations.";

                AuthenticationSession session = await AuthenticationSessionProvider.Current.GetActiveSessionAsync().ConfigureAwait(false);
                throw new SecurityException(exMsg)
                {
                    Data =
                    {
                        [LoggingContextNames.User] = session.UserInformation,
                        [LoggingContextNames.Permissions] = permissionsString
                    }
                };
            }
        }
        #endregion
    }
}
