using System.Threading.Tasks;

namespace Meltavex.Security
{
    /// <summary>
    /// Permission checks by an application permission value (e.g. <see cref="Permission"/>), made by the permission's name.
    /// </summary>
    public static class AuthorizationExtensions
    {
        public static bool IsAppPermissionAuthorized<TPermission>(this IAuthorization authorization, TPermission permission)
            => authorization.IsPermissionAuthorized(permission.ToString());

        public static bool IsAppPermissionAuthorized<TPermission>(this IAuthorization authorization, TPermission permission, int userID)
            => authorization.IsPermissionAuthorized(permission.ToString(), userID);

        public static Task<bool> IsAppPermissionAuthorizedAsync<TPermission>(this IAuthorization authorization, TPermission permission)
            => authorization.IsPermissionAuthorizedAsync(permission.ToString());

        public static Task<bool> IsAppPermissionAuthorizedAsync<TPermission>(this IAuthorization authorization, TPermission permission, int userID)
            => authorization.IsPermissionAuthorizedAsync(permission.ToString(), userID);

        public static void AuthorizeAppPermission<TPermission>(this IAuthorization authorization, TPermission permission)
            => authorization.AuthorizePermission(permission.ToString());

        public static Task AuthorizeAppPermissionAsync<TPermission>(this IAuthorization authorization, TPermission permission)
            => authorization.AuthorizePermissionAsync(permission.ToString());
    }
}
