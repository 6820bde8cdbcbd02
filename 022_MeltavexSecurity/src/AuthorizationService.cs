/*
 * Exposes the IAuthorization contract as an object that can be marshalled by reference, forwarding
 * each call to one implementation taken from AuthorizationProvider.Current when the type is
 * initialized. Synchronous members forward directly. Asynchronous members await the matching call
 * with ConfigureAwait(false), so no caller context is captured. Several of the generic, obsolete
 * overloads turn their permission into a string with ToString before forwarding. The
 * emergency-access members check a permission before making the request.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Meltavex.Instrumentation;
using Meltavex.Instrumentation.LoggingContext;
using Meltavex.Security.Extensions;

namespace Meltavex.Security;

public class AuthorizationService : MarshalByRefObject, IAuthorization
{
    /// <summary>
    /// This is read once in the static initializer, so every instance shares one delegate and a
    /// later change to AuthorizationProvider.Current is not seen here. An exception from the
    /// provider at that point surfaces as a TypeInitializationException on first use of the type.
    /// </summary>
    private static readonly IAuthorization _Authorization = AuthorizationProvider.Current;

    bool IAuthorization.IsAuthorized()
    {
        return _Authorization.IsAuthorized();
    }

    async Task<bool> IAuthorization.IsAuthorizedAsync()
    {
        // ConfigureAwait(false) lets the continuation run on any thread instead of the caller's
        // synchronization context, and the bool result passes through unchanged.
        return await _Authorization.IsAuthorizedAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// This is marked obsolete with error set to true. The permission is passed through unconverted
    /// to IsAppPermissionAuthorized, unlike the async generic overloads below, which convert it
    /// with ToString.
    /// </summary>
    [System.Obsolete("Use IsPermissionAuthorized(string permission) instead", true)]
    bool IAuthorization.IsPermissionAuthorized<TPermissionType>(TPermissionType permission)
    {
        return _Authorization.IsAppPermissionAuthorized(permission);
    }

    [System.Obsolete("Use IsPermissionAuthorized(string permission, int userID) instead", true)]
    bool IAuthorization.IsPermissionAuthorized<TPermissionType>(TPermissionType permission, int userID)
    {
        return _Authorization.IsAppPermissionAuthorized(permission, userID);
    }

    bool IAuthorization.IsPermissionAuthorized(string permission)
    {
        return _Authorization.IsPermissionAuthorized(permission);
    }

    void IAuthorization.Authorize()
    {
        _Authorization.Authorize();
    }

    async Task IAuthorization.AuthorizeAsync()
    {
        await _Authorization.AuthorizeAsync().ConfigureAwait(false);
    }

    void IAuthorization.AuthorizeUser(int userID)
    {
        _Authorization.AuthorizeUser(userID);
    }

    async Task IAuthorization.AuthorizeUserAsync(int userID)
    {
        await _Authorization.AuthorizeUserAsync(userID).ConfigureAwait(false);
    }

    [System.Obsolete("Use AuthorizePermission(string permission) instead", true)]
    void IAuthorization.AuthorizePermission<TPermissionType>(TPermissionType permission)
    {
        _Authorization.AuthorizeAppPermission(permission);
    }

    [System.Obsolete("Use AuthorizeAnyPermissions(string[] permissions) instead", true)]
    void IAuthorization.AuthorizeAnyPermissions<TPermissionType>(TPermissionType[] permissions)
    {
        // Each element is converted with ToString, so for an enum value its member name becomes
        // the permission string, and the array order is kept.
        _Authorization.AuthorizeAnyPermissions(permissions.Select(x => x.ToString()).ToArray());
    }

    [System.Obsolete("Use AuthorizeAnyPermissionsAsync(string[] permissions) instead", true)]
    async Task IAuthorization.AuthorizeAnyPermissionsAsync<TPermissionType>(TPermissionType[] permissions)
    {
        await _Authorization.AuthorizeAnyPermissionsAsync(permissions.Select(x => x.ToString()).ToArray())
            .ConfigureAwait(false);
    }

    PermissionSet IAuthorization.GetPermissions()
    {
        return _Authorization.GetPermissions();
    }

    async Task<PermissionSet> IAuthorization.GetPermissionsAsync()
    {
        return await _Authorization.GetPermissionsAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The EmergencyAccess permission is checked first; if that check throws,
    /// RequestEmergencyAccess is never reached.
    /// </summary>
    void IAuthorization.RequestEmergencyAccess()
    {
        _Authorization.AuthorizeAppPermission(Permission.EmergencyAccess);

        _Authorization.RequestEmergencyAccess();
    }

    async Task IAuthorization.RequestEmergencyAccessAsync()
    {
        // The permission check is synchronous and runs before the first await. Because this is an
        // async method, a throwing check faults the returned task and the request is never
        // started.
        _Authorization.AuthorizeAppPermission(Permission.EmergencyAccess);

        await _Authorization.RequestEmergencyAccessAsync().ConfigureAwait(false);
    }

    [System.Obsolete("Use IsPermissionAuthorizedAsync(string permission) instead", true)]
    async Task<bool> IAuthorization.IsPermissionAuthorizedAsync<TPermissionType>(TPermissionType permission)
    {
        // ToString turns the generic permission into the string that the non-generic async
        // overload expects.
        return await _Authorization.IsPermissionAuthorizedAsync(permission.ToString()).ConfigureAwait(false);
    }

    [System.Obsolete("use IsPermissionAuthorizedAsync(string permission, int userID) instead", true)]
    async Task<bool> IAuthorization.IsPermissionAuthorizedAsync<TPermissionType>(TPermissionType permission, int userID)
    {
        return await _Authorization.IsPermissionAuthorizedAsync(permission.ToString(), userID).ConfigureAwait(false);
    }

    async Task<bool> IAuthorization.IsPermissionAuthorizedAsync(string permission)
    {
        return await _Authorization.IsPermissionAuthorizedAsync(permission).ConfigureAwait(false);
    }

    [System.Obsolete("Use AuthorizePermissionAsync(string permission) instead", true)]
    async Task IAuthorization.AuthorizePermissionAsync<TPermissionType>(TPermissionType permission)
    {
        await _Authorization.AuthorizePermissionAsync(permission.ToString()).ConfigureAwait(false);
    }

    bool IAuthorization.IsPermissionAuthorized(string permission, int userID)
    {
        return _Authorization.IsPermissionAuthorized(permission, userID);
    }

    async Task<bool> IAuthorization.IsPermissionAuthorizedAsync(string permission, int userID)
    {
        return await _Authorization.IsPermissionAuthorizedAsync(permission, userID).ConfigureAwait(false);
    }

    void IAuthorization.AuthorizePermission(string permission)
    {
        _Authorization.AuthorizePermission(permission);
    }

    async Task IAuthorization.AuthorizePermissionAsync(string permission)
    {
        await _Authorization.AuthorizePermissionAsync(permission).ConfigureAwait(false);
    }

    void IAuthorization.AuthorizeAnyPermissions(string[] permissions)
    {
        _Authorization.AuthorizeAnyPermissions(permissions);
    }

    async Task IAuthorization.AuthorizeAnyPermissionsAsync(string[] permissions)
    {
        await _Authorization.AuthorizeAnyPermissionsAsync(permissions).ConfigureAwait(false);
    }
}
