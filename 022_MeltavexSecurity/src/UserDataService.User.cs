/*
 * Implements the user-record operations of the service. Most members run a check through
 * AuthorizationProvider.Current and then forward to the static _Users provider, or to
 * _UserCombinedProvider for the role query. Reads mostly need only Authorize(), while writes
 * demand the SaveUsers app permission. Some lookups, such as GetUserID, GetUsers, IsUserLocked and
 * ValidatePassword, forward with no check at all. SaveUserAsync and the CreateUser overloads write
 * audit entries through Logging.Default, and the sync members that wrap async ones block on the
 * task.
 */
using Meltavex.Instrumentation;
using Meltavex.Instrumentation.Extensions;
using Meltavex.Instrumentation.LoggingContext;
using Meltavex.Security.Extensions;
using System;
using System.Security;
using System.Threading.Tasks;

namespace Meltavex.Security;

public partial class UserDataService : IUserData, IUserCombined
{
    /// <summary>
    /// Only caller-level Authorize() is required here; the includeUsersNotAuthorizedForThisProduct
    /// flag is passed through unchanged, so the combined provider decides what it filters.
    /// </summary>
    UserInfo[] IUserCombined.GetAllUsersByRole(int roleId,
        bool includeUsersNotAuthorizedForThisProduct)
    {
        AuthorizationProvider.Current.Authorize();
        return _UserCombinedProvider.GetAllUsersByRole(roleId,
            includeUsersNotAuthorizedForThisProduct);
    }

    UserInfo[] IUserData.GetUsersByRoleGroup(string roleGroup)
    {
        AuthorizationProvider.Current.Authorize();
        return _Users.GetUsersByRoleGroup(roleGroup);
    }

    /// <summary>
    /// The name-to-ID lookups make no authorization call, and a null result from the provider is
    /// returned unchanged.
    /// </summary>
    System.Nullable<int> IUserData.GetUserID(string userName) => _Users.GetUserID(userName);

    System.Nullable<int> IUserData.GetUserID(string userName, string domain) => _Users.GetUserID(userName, domain);

    /// <summary>
    /// Like the other name-based lookups, this overload and its async twin skip the Authorize()
    /// call that the ID-based GetUser overloads make.
    /// </summary>
    UserInfo IUserData.GetUser(string fullUserName, string userName, string domain) => _Users.GetUser(fullUserName, userName, domain);
    async Task<UserInfo> IUserData.GetUserAsync(string fullUserName, string userName,
        string domain) => await _Users.GetUserAsync(fullUserName, userName, domain);

    UserInfo[] IUserData.GetAllUsers(bool includeUsersNotAuthorizedForThisProduct)
    {
        AuthorizationProvider.Current.Authorize();
        return _Users.GetAllUsers(includeUsersNotAuthorizedForThisProduct);
    }

    AuthorizeUserInfo[] IUserData.GetAllUsersAndAuthorization()
    {
        AuthorizationProvider.Current.Authorize();
        return _Users.GetAllUsersAndAuthorization();
    }

    /// <summary>
    /// This member is public rather than an explicit interface member, so it can be called on a
    /// UserDataService reference. It needs the same Authorize() check as
    /// GetAllUsersAndAuthorization and differs only in the provider method it forwards to.
    /// </summary>
    public AuthorizeUserInfo[] GetAllUsersAndAuthorizationUnrestricted()
    {
        AuthorizationProvider.Current.Authorize();
        return _Users.GetAllUsersAndAuthorizationUnrestricted();
    }

    UserDetailInfo[] IUserData.GetProductUsersDetails()
    {
        AuthorizationProvider.Current.Authorize();
        return _Users.GetProductUsersDetails();
    }

    UserInfo IUserData.GetUser(int userID)
    {
        AuthorizationProvider.Current.Authorize();
        return _Users.GetUser(userID);
    }

    /// <summary>
    /// If Authorize() throws, the exception is captured in the returned task and the provider is
    /// never called.
    /// </summary>
    async Task<UserInfo> IUserData.GetUserAsync(int userID)
    {
        AuthorizationProvider.Current.Authorize();
        return await _Users.GetUserAsync(userID)
            .ConfigureAwait(false);
    }
    /// <summary>
    /// GetUsers forwards the filter with no authorization check, unlike GetUsersByName and
    /// GetAllUsers.
    /// </summary>
    UserInfo[] IUserData.GetUsers(UserFilter filter) => _Users.GetUsers(filter);

    UserInfo[] IUserData.GetUsersByName(string firstName, string lastName, bool strictNameMatching)
    {
        AuthorizationProvider.Current.Authorize();
        return _Users.GetUsersByName(firstName, lastName, strictNameMatching);
    }

    UserInfo[] IUserData.GetSystemAccounts()
    {
        AuthorizationProvider.Current.Authorize();
        return _Users.GetSystemAccounts();
    }

    /// <summary>
    /// Blocks the caller until SaveUserAsync finishes; GetResult rethrows the original exception
    /// rather than an AggregateException.
    /// </summary>
    UserInfo IUserData.SaveUser(UserInfo userData) => SaveUserAsync(userData).ConfigureAwait(false).GetAwaiter().GetResult();

    async Task<UserInfo> IUserData.SaveUserAsync(UserInfo userData) => await SaveUserAsync(userData).ConfigureAwait(false);

    /// <summary>
    /// Static because it uses only the static _Users and AuthorizationProvider. The explicit
    /// interface save members are not reachable by plain name, so their calls to
    /// SaveUserAsync(userData) bind to this private method.
    /// </summary>
    private static async Task<UserInfo> SaveUserAsync(UserInfo userData)
    {
        // The SaveUsers check runs before anything is read or written, so a denied caller causes
        // no lookup, save or audit entry.
        await AuthorizationProvider.Current
            .AuthorizeAppPermissionAsync(Permission.SaveUsers)
            .ConfigureAwait(false);

        UserInfo? oldUserData = null;
        // A UserID above zero marks an update. For an ID of 0 or below, oldUserData stays null and
        // the save is audited as "User Created". The same happens if the lookup for a positive ID
        // returns null.
        if (userData.UserID > 0)
        {
            // Fetched before the save, so it holds the values as they were before this call.
            oldUserData = await _Users.GetUserAsync(userData.UserID)
                .ConfigureAwait(false);
        }

        UserInfo newUser = await _Users.SaveUserAsync(userData)
            .ConfigureAwait(false);

        /* Log the information */
        Logging.Context context = new Logging.Context();
        // The user name comes from the input userData, while the other fields come from newUser,
        // the record the provider returned after saving.
        context.Add(LoggingContextNames.UserName, userData.UserName);
        context.Add(LoggingContextNames.FirstName, newUser.FirstName);
        context.Add(LoggingContextNames.LastName, newUser.LastName);
        context.Add(LoggingContextNames.HomePhone, newUser.HomePhone);
        context.Add(LoggingContextNames.WorkPhone, newUser.WorkPhone);
        context.Add(LoggingContextNames.EmailAddress, newUser.Email);
        // An update entry carries both old and new values in one context. For example, a changed
        // email logs both EmailAddress and PreviousEmailAddress.
        if (oldUserData == null)
        {
            Logging.Default.Audit("User Created", context);
        }
        else
        {
            context.Add(LoggingContextNames.PreviousFirstName, oldUserData.FirstName);
            context.Add(LoggingContextNames.PreviousLastName, oldUserData.LastName);
            context.Add(LoggingContextNames.PreviousHomePhone, oldUserData.HomePhone);
            context.Add(LoggingContextNames.PreviousWorkPhone, oldUserData.WorkPhone);
            context.Add(LoggingContextNames.PreviousEmailAddress, oldUserData.Email);
            Logging.Default.Audit("User Updated", context);
        }
        return newUser;
    }

    /// <summary>
    /// This field-by-field overload checks SaveUsers and saves, but unlike SaveUserAsync it writes
    /// no audit entry.
    /// </summary>
    UserInfo IUserData.SaveUser(int userID, string userName, string firstName, string lastName,
        string homePhone, string workPhone, string domain, string email, bool useADAuthentication)
    {
        AuthorizationProvider.Current.AuthorizeAppPermission(Permission.SaveUsers);
        return _Users.SaveUser(userID, userName, firstName, lastName, homePhone,
            workPhone, domain, email, useADAuthentication);
    }

    UserInfo IUserData.CreateUser(string userName, string firstName, string lastName,
        string homePhone, string workPhone, string domain, string email, bool useADAuthentication)
    {
        AuthorizationProvider.Current.AuthorizeAppPermission(Permission.SaveUsers);
        // User ID 0 is passed to the general save, which matches SaveUserAsync, where only IDs
        // above zero mean an existing user. The audit entry records only the user name.
        UserInfo user = _Users.SaveUser(0, userName, firstName, lastName, homePhone,
            workPhone, domain, email, useADAuthentication);
        AuditUserCreation(user);
        return user;
    }

    UserInfo IUserData.CreateUser(string accountName, string firstName, string lastName,
        string homePhone, string workPhone, byte[] sid, string email)
    {
        AuthorizationProvider.Current.AuthorizeAppPermission(Permission.SaveUsers);
        UserInfo user = _Users.CreateUser(accountName, firstName, lastName,
            homePhone, workPhone, sid, email);
        AuditUserCreation(user);
        return user;
    }

    UserInfo IUserData.CreateUser(string accountName, string firstName, string lastName,
        string homePhone, string workPhone, out byte[] sid, string email)
    {
        AuthorizationProvider.Current.AuthorizeAppPermission(Permission.SaveUsers);
        // The sid is looked up from the account name before the user is created and is written to
        // the out parameter, so the caller gets the value that is passed to the provider. If the
        // lookup throws, no user is created.
        sid = Win32.GetSecurityID(accountName);
        UserInfo user = _Users.CreateUser(accountName, firstName, lastName,
            homePhone, workPhone, sid, email);
        AuditUserCreation(user);
        return user;
    }

    /// <summary>
    /// Passes a null machine SID and false for accountIsLocked to the four-argument provider call.
    /// System-account members write no audit entry.
    /// </summary>
    UserInfo IUserData.CreateSystemAccount(string machineName, bool allowAutoLogin)
    {
        AuthorizationProvider.Current.AuthorizeAppPermission(Permission.SaveUsers);
        return _Users.CreateSystemAccount(machineName, null, allowAutoLogin, false);
    }

    UserInfo IUserData.CreateSystemAccount(string machineName, byte[] machineSID, bool allowAutoLogin, bool accountIsLocked)
    {
        AuthorizationProvider.Current.AuthorizeAppPermission(Permission.SaveUsers);
        return _Users.CreateSystemAccount(machineName, machineSID, allowAutoLogin, accountIsLocked);
    }

    UserInfo IUserData.SaveSystemAccount(int machineID, bool allowAutoLogin, bool accountIsLocked)
    {
        AuthorizationProvider.Current.AuthorizeAppPermission(Permission.SaveUsers);
        return _Users.SaveSystemAccount(machineID, allowAutoLogin, accountIsLocked);
    }

    void IUserData.UpdatePassword(int userID, string newPassword)
    {
        // A caller with SaveUsers may change any user's password. If that check throws for any
        // reason, the caller must instead pass AuthorizeUser for this userID. An exception from
        // that second check propagates, and the password is not changed.
        try
        {
            AuthorizationProvider.Current.AuthorizeAppPermission(Permission.SaveUsers);
        }
        catch
        {
            AuthorizationProvider.Current.AuthorizeUser(userID);
        }
        _Users.UpdatePassword(userID, newPassword);
    }

    /// <summary>
    /// This overload makes no authorization call of its own and hands both passwords to the
    /// provider.
    /// </summary>
    void IUserData.UpdatePassword(int userID, string oldPassword, string newPassword) =>
        _Users.UpdatePassword(userID, oldPassword, newPassword);

    /// <summary>
    /// Uses the same fallback as UpdatePassword: the SaveUsers permission, or else authorization
    /// for the user whose security ID is being set.
    /// </summary>
    void IUserData.SetSecurityID(int userID, byte[] sid)
    {
        try
        {
            AuthorizationProvider.Current.AuthorizeAppPermission(Permission.SaveUsers);
        }
        catch
        {
            AuthorizationProvider.Current.AuthorizeUser(userID);
        }
        _Users.SetSecurityID(userID, sid);
    }

    /// <summary>
    /// Validation goes straight to the provider with no authorization call.
    /// </summary>
    void IUserData.ValidatePassword(int userID, string newPassword) => _Users.ValidatePassword(userID, newPassword);

    /// <summary>
    /// Only the SaveUsers permission is checked before the delete is forwarded with the product ID.
    /// </summary>
    void IUserData.DeleteUser(int userID, int productID)
    {
        AuthorizationProvider.Current.AuthorizeAppPermission(Permission.SaveUsers);
        _Users.DeleteUser(userID, productID);
    }

    void IUserData.LockUser(int userID, bool locked)
    {
        AuthorizationProvider.Current.AuthorizeAppPermission(Permission.SaveUsers);
        _Users.LockUser(userID, locked);
    }

    /// <summary>
    /// The lock-state queries make no authorization call, while changing the lock needs SaveUsers.
    /// </summary>
    bool IUserData.IsUserLocked(int userID) => _Users.IsUserLocked(userID);

    async Task<bool> IUserData.IsUserLockedAsync(int userID) => await _Users.IsUserLockedAsync(userID).ConfigureAwait(false);

    void IUserData.RequirePasswordChange(int userID, bool changeRequired)
    {
        AuthorizationProvider.Current.AuthorizeAppPermission(Permission.SaveUsers);
        _Users.RequirePasswordChange(userID, changeRequired);
    }
}
