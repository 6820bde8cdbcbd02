/*
 * Exposes role queries and membership changes on _Users cast to IUserRoles. Membership changes
 * need SaveUsers and then block on AuthorizedToModifyAdministratorUserAsync, so a protected target
 * user makes them throw before the provider is called. Reading roles for a given product needs
 * RemoteAdmin; the other queries need only Authorize().
 */
using Meltavex.Security.Extensions;
using System.Security;
using System.Security.Authentication;
using System.Threading.Tasks;

namespace Meltavex.Security;

public partial class UserDataService : IUserRoles
{
    RoleInfo[] IUserRoles.GetRoles(int userID)
    {
        AuthorizationProvider.Current.Authorize();
        return ((IUserRoles)_Users).GetRoles(userID);
    }

    RoleInfo[] IUserRoles.GetRoles(int userID, int productID)
    {
        AuthorizationProvider.Current.AuthorizeAppPermission(Permission.RemoteAdmin);
        return ((IUserRoles)_Users).GetRoles(userID, productID);
    }

    RoleInfo[] IUserRoles.GetRoles()
    {
        AuthorizationProvider.Current.Authorize();
        return ((IUserRoles)_Users).GetRoles();
    }

    void IUserRoles.AddUserToRole(int userID, int roleID)
    {
        AuthorizationProvider.Current.AuthorizeAppPermission(Permission.SaveUsers);
        // Blocks on the task; GetResult rethrows any SecurityException directly, so the membership
        // is left unchanged.
        AuthorizedToModifyAdministratorUserAsync(userID)
            .ConfigureAwait(false)
            .GetAwaiter()
            .GetResult();
        ((IUserRoles)_Users).AddUserToRole(userID, roleID);
    }

    RoleInfo[] IUserRoles.GetAllRolesForProductID(int productID)
    {
        AuthorizationProvider.Current.Authorize();
        return ((IUserRoles)_Users).GetAllRolesForProductID(productID);
    }

    void IUserRoles.RemoveUserFromRole(int userID, int roleID)
    {
        AuthorizationProvider.Current.AuthorizeAppPermission(Permission.SaveUsers);
        // Removal follows the same order as adding: permission, then the admin-protection check,
        // then the provider call.
        AuthorizedToModifyAdministratorUserAsync(userID)
            .ConfigureAwait(false)
            .GetAwaiter()
            .GetResult();
        ((IUserRoles)_Users).RemoveUserFromRole(userID, roleID);
    }

    /// <summary>
    /// Takes only a role name, with no user ID, and runs Authorize() first, unlike the direct
    /// provider call in GetProfilesAsAdmin.
    /// </summary>
    bool IUserRoles.IsUserInRole(string roleName)
    {
        AuthorizationProvider.Current.Authorize();
        return ((IUserRoles)_Users).IsUserInRole(roleName);
    }
}
