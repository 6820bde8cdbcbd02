/*
 * Exposes user alias lookups and edits by casting the shared _Users provider to IUserAliases.
 * Reading needs only Authorize(), while saving or deleting an alias requires the SaveUsers app
 * permission.
 */
namespace Meltavex.Security;

public partial class UserDataService : IUserAliases
{
    UserAliasInfo[] IUserAliases.GetUserAliases(int? userID, string alias)
    {
        AuthorizationProvider.Current.Authorize();
        return ((IUserAliases)_Users).GetUserAliases(userID, alias);
    }

    void IUserAliases.SaveUserAlias(int userID, string alias)
    {
        AuthorizationProvider.Current.AuthorizeAppPermission(Permission.SaveUsers);
        ((IUserAliases)_Users).SaveUserAlias(userID, alias);
    }

    void IUserAliases.DeleteUserAlias(int userID, string alias)
    {
        AuthorizationProvider.Current.AuthorizeAppPermission(Permission.SaveUsers);
        ((IUserAliases)_Users).DeleteUserAlias(userID, alias);
    }
}
