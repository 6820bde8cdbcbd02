/*
 * Handles the account-management side of user data: it reads user rows into UserInfo, creates and
 * updates human and system accounts, changes and validates passwords, stores SIDs, locks, deletes
 * and lists users by role group. Each method opens its own short-lived read-only or writable
 * security context and blocks on that context's async calls. Synchronous interface members wrap
 * private async ones with ConfigureAwait(false) and GetResult. Changes to visible account data are
 * followed by audit entries that carry the user's state before and after the change. The
 * CreateUser overloads all go through SaveUser, and the two-password UpdatePassword checks the old
 * password before handing off to the single-password overload.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Transactions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Meltavex.Instrumentation;
using Meltavex.Instrumentation.Extensions;
using static Meltavex.Instrumentation.Logging;
using Meltavex.Security.Data.Internal;
using Meltavex.Security.Exceptions;
using Meltavex.Utilities;
using Meltavex.Utilities.Cryptography;
using Meltavex.Utilities.Extensions;

namespace Meltavex.Security;

public partial class UserDataProvider : IUserDataInternal, IUserData, IUserMedicalGroups, IUserRoles, IUserProducts, IUserProfiles, IUserAliases, IUserCombined
{
    /// <summary>
    /// Returns users who have an enabled membership in the current product and are flagged as
    /// non-human accounts. The membership user IDs are loaded into a list first so the second query
    /// can test them with Contains, which becomes an IN list over those IDs.
    /// </summary>
    UserInfo[] IUserData.GetSystemAccounts()
    {
        Logging.Default.Verbose("Reading system users by product.", ProductDataProvider.ProductID);
        using InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext();
        IProductData productDataProvider = ProductDataProvider.Current;
        string productName = ProductDataProvider.ProductName;
        // If the product name has no ID, GetProductID yields null and GetValueOrDefault turns it
        // into 0, so only memberships with product ID 0 are matched.
        int productID = productDataProvider.GetProductID(productName).GetValueOrDefault();
        List<int> productUsers = (from m in context.Memberships
            where m.ProductID == productID && m.Enabled == true
            select m.UserID).ToList();
        return (from u in context.Users
            where productUsers.Contains(u.UserID) && u.NonHumanAccount == true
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
            }).ToArray();
    }

    /// <summary>
    /// Blocks the caller until the async read finishes. ConfigureAwait(false) keeps the
    /// continuation off the caller's synchronization context, so a caller that holds a
    /// single-threaded context does not deadlock waiting for it.
    /// </summary>
    UserInfo IUserData.GetUser(int userID)
    {
        return GetUserAsync(userID).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter()
            .GetResult();
    }

    async Task<UserInfo> IUserData.GetUserAsync(int userID)
    {
        return await GetUserAsync(userID).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Returns null when no row has the ID, and SingleOrDefaultAsync throws if more than one does.
    /// This projection copies IsVendor, IsLdapUser, OID and AccountType, which the role-group query
    /// below leaves at their defaults.
    /// </summary>
    private async Task<UserInfo> GetUserAsync(int userID)
    {
        using InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext();
        return await (from u in context.Users
            where u.UserID == userID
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
            }).SingleOrDefaultAsync();
    }

    /// <summary>
    /// Blocks on the same private save with the same true argument as SaveUserAsync below, so the
    /// sync and async entry points behave alike.
    /// </summary>
    UserInfo IUserData.SaveUser(UserInfo userData)
    {
        return SaveUserAsync(userData, true).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter()
            .GetResult();
    }

    async Task<UserInfo> IUserData.SaveUserAsync(UserInfo userData)
    {
        return await SaveUserAsync(userData, true).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Normalizes the input, snapshots the existing user for the audit, then writes and reads back
    /// inside one transaction. After that it adds the user to medical groups and writes either a
    /// created or an updated audit entry.
    /// </summary>
    UserInfo IUserData.SaveUser(int userID, string userName, string firstName, string lastName, string homePhone,
        string workPhone, string domain, string email, bool useADAuthentication)
    {
        if (useADAuthentication)
        {
            Logging.Default.Verbose("Separating username from domain", userName);
            string[] array = userName.Split('\\');
            if (array.Length == 1)
            {
                userName = array[0];
            }
            else if (array.Length > 1)
            {
                domain = array[0];
                userName = array[1];
            }
        }

        // Blank phone numbers and email are stored as null rather than as empty strings. The same
        // applies to the next two checks.
        if (string.IsNullOrEmpty(homePhone))
        {
            homePhone = null;
        }

        if (string.IsNullOrEmpty(workPhone))
        {
            workPhone = null;
        }

        if (string.IsNullOrEmpty(email))
        {
            email = null;
        }

        UserInfo userInfoBeforeChanges = null;
        // An ID of 0 or less, as CreateUser passes, skips the lookup, so userInfoBeforeChanges
        // stays null and the audit says "User Created". A positive ID that matches no user is
        // audited the same way.
        if (userID > 0)
        {
            UserFilter filter = new UserFilter
            {
                UserID = userID
            };
            userInfoBeforeChanges = GetFilteredUsers(filter, false).FirstOrDefault();
        }

        UserInfo userInfo = null;
        Logging.Default.Verbose("Saving user.", userID, userName, 0, firstName, lastName, homePhone, workPhone, domain,
            useADAuthentication, email);
        // The calls below are waited for on this thread, which holds the ambient transaction (Mono's
        // TransactionScope takes no async flow option). The read-back happens before Complete, so if
        // GetUser throws, the scope is disposed without completing.
        using (TransactionScope transactionScope = new TransactionScope())
        {
            using InternalSecurityContext context = new InternalSecurityContext();
            // The ID this call returns is used for the read-back, so a new user is read by its
            // newly saved ID rather than by the 0 passed in.
            int savedUserID = context.UsersInsertOrUpdateAsync(userID, userName, false, firstName, lastName, homePhone,
                workPhone, domain, useADAuthentication, email, false).GetAwaiter().GetResult();
            userInfo = ((IUserData)this).GetUser(savedUserID);
            transactionScope.Complete();
        }

        // Runs after the transaction has completed, so a failure here leaves the saved user in
        // place. It receives the original userID argument, which is 0 for a new user, along with
        // the read-back record.
        AddNewUserToCurrentUserMedicalGroupsAsync(userID, userInfo).GetAwaiter().GetResult();

        Logging.Context auditContext = new Logging.Context();
        // The username logged is the one passed in after any domain was split off. The other
        // fields come from the stored record.
        auditContext.Add(LoggingContextNames.UserName, userName);
        auditContext.Add(LoggingContextNames.FirstName, userInfo.FirstName);
        auditContext.Add(LoggingContextNames.LastName, userInfo.LastName);
        auditContext.Add(LoggingContextNames.HomePhone, userInfo.HomePhone);
        auditContext.Add(LoggingContextNames.WorkPhone, userInfo.WorkPhone);
        auditContext.Add(LoggingContextNames.EmailAddress, userInfo.Email);
        // The array holds a reference to auditContext, so the previous values added below for an
        // update also appear in the audited entry.
        Logging.Context[] changes = new Logging.Context[1] { auditContext };
        if (userInfoBeforeChanges == null)
        {
            Logging.Default.Audit("User Created", changes);
        }
        else
        {
            auditContext.Add(LoggingContextNames.PreviousFirstName, userInfoBeforeChanges.FirstName);
            auditContext.Add(LoggingContextNames.PreviousLastName, userInfoBeforeChanges.LastName);
            auditContext.Add(LoggingContextNames.PreviousHomePhone, userInfoBeforeChanges.HomePhone);
            auditContext.Add(LoggingContextNames.PreviousWorkPhone, userInfoBeforeChanges.WorkPhone);
            auditContext.Add(LoggingContextNames.PreviousEmailAddress, userInfoBeforeChanges.Email);
            Logging.Default.Audit("User Updated", changes);
        }

        return userInfo;
    }

    /// <summary>
    /// Passing user ID 0 makes SaveUser treat this as a new user.
    /// </summary>
    UserInfo IUserData.CreateUser(string userName, string firstName, string lastName, string homePhone,
        string workPhone, string domain, string email, bool useADAuthentication)
    {
        return ((IUserData)this).SaveUser(0, userName, firstName, lastName, homePhone, workPhone, domain, email,
            useADAuthentication);
    }

    /// <summary>
    /// Saves the account as AD-authenticated with a null domain; a backslash in accountName still
    /// supplies a domain through SaveUser's split. The SID is then written in a separate context
    /// outside SaveUser's transaction, so if that write fails the user remains saved without a SID.
    /// </summary>
    UserInfo IUserData.CreateUser(string accountName, string firstName, string lastName, string homePhone,
        string workPhone, byte[] sID, string email)
    {
        UserInfo userInfo =
            ((IUserData)this).SaveUser(0, accountName, firstName, lastName, homePhone, workPhone, null, email, true);
        string sid = Win32.GetSidAsString(sID);
        Logging.Default.Verbose("Setting user's SID", userInfo.UserID, sid);
        using InternalSecurityContext context = new InternalSecurityContext();
        context.UsersSetSIDAsync(userInfo.UserID, sid).GetAwaiter().GetResult();
        return userInfo;
    }

    UserInfo IUserData.CreateUser(string accountName, string firstName, string lastName, string homePhone,
        string workPhone, out byte[] sID, string email)
    {
        // The SID is looked up from the account name, handed back to the caller through the out
        // parameter, and stored by the overload above.
        sID = Win32.GetSecurityID(accountName);
        return ((IUserData)this).CreateUser(accountName, firstName, lastName, homePhone, workPhone, sID, email);
    }

    UserInfo IUserData.CreateSystemAccount(string machineName, bool allowAutoLogin)
    {
        // Creates the account with no SID and unlocked.
        return ((IUserData)this).CreateSystemAccount(machineName, null, allowAutoLogin, false);
    }

    UserInfo IUserData.CreateSystemAccount(string machineName, byte[] machineSID, bool allowAutoLogin,
        bool accountIsLocked)
    {
        Logging.Default.Verbose("Saving system user.", machineName);
        UserInfo userInfo;
        using (InternalSecurityContext context = new InternalSecurityContext())
        {
            // Returns the new user's ID. The read-back filters on that ID and on IsNonHumanAccount
            // true, and Single throws unless exactly one row matches.
            int num = context.UsersInsertSystemAccountAsync(machineName, true, allowAutoLogin, accountIsLocked)
                .GetAwaiter().GetResult();
            userInfo = GetUsers(new UserFilter
            {
                UserID = num,
                IsNonHumanAccount = true
            }).Single();
        }

        // The SID is written after the insert's context has been disposed, as a separate write
        // through SetSecurityID.
        if (machineSID != null)
        {
            ((IUserData)this).SetSecurityID(userInfo.UserID, machineSID);
        }

        return userInfo;
    }

    UserInfo IUserData.SaveSystemAccount(int userID, bool allowAutoLogin, bool accountIsLocked)
    {
        using InternalSecurityContext context = new InternalSecurityContext();
        context.UsersSaveSystemAccountAsync(userID, allowAutoLogin, accountIsLocked).GetAwaiter().GetResult();
        // Unlike CreateSystemAccount, this read-back sets IsVisible and IsNonHumanAccount to null
        // rather than true. Single throws unless exactly one user matches.
        return GetUsers(new UserFilter
        {
            UserID = userID,
            IsVisible = null,
            IsNonHumanAccount = null
        }).Single();
    }

    /// <summary>
    /// Reads the configured storage format and creates a fresh salt only when that format is 2;
    /// every other format stores a null salt. ValidatePassword runs before encoding or any write,
    /// so a rejected password changes nothing.
    /// </summary>
    void IUserData.UpdatePassword(int userID, string newPassword)
    {
        int num = SecuritySettingsProvider.Current.PasswordStorageFormat;
        byte[] array = ((num != 2) ? null : Encryption.GetNewSaltValue());
        ((IUserData)this).ValidatePassword(userID, newPassword);
        EncodingHelper encodingHelper = new EncodingHelper(SecuritySettingsProvider.Current);
        newPassword = encodingHelper.EncodeData(newPassword, num, array);
        // BitConverter stores the salt as hyphen-separated hex, for example bytes 0x0A and 0xFF
        // become "0A-FF".
        string passwordSalt = ((array != null) ? BitConverter.ToString(array) : null);
        Logging.Default.Verbose("Updating user password.", userID, passwordSalt, num);
        using InternalSecurityContext context = new InternalSecurityContext();
        context.UsersChangePasswordAsync(userID, newPassword, passwordSalt, num, false).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Rejects an identical new password, finds the user's name by ID and loads its authentication
    /// data. It encodes the old password with the stored format and salt, then asks the database to
    /// validate it. Only when that succeeds for the same user ID does it call the single-password
    /// overload, which validates the new password and encodes it with the current format.
    /// </summary>
    void IUserData.UpdatePassword(int userID, string oldPassword, string newPassword)
    {
        // This ordinal string comparison runs before any database access, so a repeated password
        // fails without opening a context.
        if (oldPassword == newPassword)
        {
            throw new NotSupportedException("The old and new passwords cannot have the same value.");
        }

        using InternalSecurityContext internalSecurityContext = new InternalSecurityContext();
        // Single throws if no user has this ID.
        string userName = (from u in internalSecurityContext.Users.Where(u => u.UserID == userID)
            select u.UserName).Single();
        UserAuthenticationData userAuthenticationData = (from u in internalSecurityContext
                .UsersSelectForAuthenticationAsync(userName).GetAwaiter().GetResult()
            select u).SingleOrDefault();
        byte[] passwordSalt = null;
        // The stored salt string is converted back into bytes for EncodeData. Users stored without
        // a salt get null.
        if (userAuthenticationData.PasswordSalt != null)
        {
            passwordSalt = Encryption.StringToByte(userAuthenticationData.PasswordSalt);
        }

        EncodingHelper encodingHelper = new EncodingHelper(SecuritySettingsProvider.Current);
        int? valueOrDefault = userAuthenticationData.PasswordFormat;
        // Value throws InvalidOperationException when the stored format is null.
        oldPassword = encodingHelper.EncodeData(oldPassword, valueOrDefault.Value, passwordSalt);
        int? validatedUserID = internalSecurityContext.UsersSelectValidatePasswordAsync(userID, oldPassword).GetAwaiter()
            .GetResult();
        valueOrDefault = validatedUserID;
        // A null result means the encoded old password did not validate for this user.
        if (!valueOrDefault.HasValue)
        {
            throw new InvalidPasswordException();
        }

        int storedUserID = userAuthenticationData.UserID;
        valueOrDefault = validatedUserID;
        // This also rejects the case where the user name led to a different user row than the one
        // that validated. HasValue was checked above, so GetValueOrDefault only unwraps the value
        // here.
        if (storedUserID != valueOrDefault.GetValueOrDefault())
        {
            throw new InvalidPasswordException();
        }

        ((IUserData)this).UpdatePassword(userID, newPassword);
    }

    void IUserData.SetSecurityID(int userID, byte[] sid)
    {
        string sidString = Win32.GetSidAsString(sid);
        Logging.Default.Verbose("Setting user SID.", userID, sidString);
        using InternalSecurityContext context = new InternalSecurityContext();
        context.UsersSetSIDAsync(userID, sidString).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Runs three checks in order: maximum length, minimum length, then the configured regex. Each
    /// failure throws InvalidPasswordException, and a regex failure uses the configured
    /// requirements description as its message. For example, with a minimum of 8, a 5-character
    /// password fails the second check before the regex is tried.
    /// </summary>
    void IUserData.ValidatePassword(int userID, string newPassword)
    {
        Logging.Default.Verbose("Validating password.");
        ISecuritySettings current = SecuritySettingsProvider.Current;
        if (newPassword.Length > current.GetMaximumPasswordLength())
        {
            throw new InvalidPasswordException("The supplied password exceeds the maximum allowed length.");
        }

        if (newPassword.Length < current.GetMinimumPasswordLength())
        {
            throw new InvalidPasswordException(
                "The supplied password does not meet the minimum password length requirements.");
        }

        Regex regex = new Regex(current.GetPasswordStrengthRegularExpression());
        // IsMatch succeeds when the pattern matches any part of the password, so rules about the
        // whole password depend on the anchors in the configured pattern.
        if (!regex.IsMatch(newPassword))
        {
            throw new InvalidPasswordException(current.GetPasswordRequirementsDescription());
        }
    }

    /// <summary>
    /// Returns silently without an audit entry when the user does not exist. The username is
    /// captured before the delete so the "User Disabled" audit can name the user.
    /// </summary>
    void IUserData.DeleteUser(int userID, int productID)
    {
        using InternalSecurityContext internalSecurityContext = new InternalSecurityContext();
        var userBeforeChanges = (from u in internalSecurityContext.Users
            where u.UserID == userID
            select u).SingleOrDefault();
        if (userBeforeChanges == null)
        {
            return;
        }

        internalSecurityContext.UsersDeleteAsync(userID).GetAwaiter().GetResult();
        LoggingContext.UserContext context = new LoggingContext.UserContext
        {
            UserName = userBeforeChanges.UserName
        };
        Logging.Default.Audit("User Disabled", context);
    }

    /// <summary>
    /// Acts only when the user exists and its lock state differs from the requested one. For
    /// example, locking an already locked user does nothing and writes no second audit entry.
    /// </summary>
    void IUserData.LockUser(int userID, bool locked)
    {
        Logging.Default.Verbose(string.Format("{0} user account.", locked ? "Locking" : "Unlocking"), userID);
        using InternalSecurityContext internalSecurityContext = new InternalSecurityContext();
        var userBeforeChanges = (from u in internalSecurityContext.Users
            where u.UserID == userID
            select u).SingleOrDefault();
        if (userBeforeChanges != null && userBeforeChanges.AccountIsLocked != locked)
        {
            if (locked)
            {
                internalSecurityContext.UsersLockByIDAsync(userID).GetAwaiter().GetResult();
            }
            else
            {
                internalSecurityContext.UsersUnlockByIDAsync(userID).GetAwaiter().GetResult();
            }

            LoggingContext.UserContext context = new LoggingContext.UserContext
            {
                UserName = userBeforeChanges.UserName
            };
            string text = "User account " + (locked ? "locked." : "unlocked.");
            Logging.Default.Audit(text, context);
        }
    }

    bool IUserData.IsUserLocked(int userID)
    {
        return IsUserLockedAsync(userID).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult();
    }

    async Task<bool> IUserData.IsUserLockedAsync(int userID)
    {
        return await IsUserLockedAsync(userID).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// SingleAsync throws when no user has this ID, whereas GetUserAsync returns null in that case.
    /// </summary>
    private static async Task<bool> IsUserLockedAsync(int userID)
    {
        using InternalSecurityReadOnlyContext context = new InternalSecurityReadOnlyContext();
        return await (from u in context.Users
                where u.UserID == userID
                select u.AccountIsLocked)
            .SingleAsync();
    }

    void IUserData.RequirePasswordChange(int userID, bool changeRequired)
    {
        Logging.Default.Verbose("Updating password requires change at next login.", userID, changeRequired);
        using InternalSecurityContext context = new InternalSecurityContext();
        context.UsersSetRequirePasswordChangeByIDAsync(userID, changeRequired).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The medical-group restriction is decided here from the current session; the worker method
    /// below takes it as a flag.
    /// </summary>
    UserInfo[] IUserData.GetUsersByRoleGroup(string roleGroup)
    {
        bool filterByMedicalGroupRestrictions = ShouldFilterByCurrentUserMedicalGroups();
        return GetFilteredUsersByRoleGroup(roleGroup, filterByMedicalGroupRestrictions);
    }

    /// <summary>
    /// Finds the role IDs for the group in the current product, then the users in those roles who
    /// have an enabled membership. When filtering is on, those users are narrowed to the ones who
    /// share a medical group with the active user, minus holders of the admin role. The result is
    /// projected into UserInfo for human accounts only.
    /// </summary>
    private UserInfo[] GetFilteredUsersByRoleGroup(string roleGroup, bool filterByMedicalGroupRestrictions)
    {
        int? productID = ProductDataProvider.Current.GetProductID(ProductDataProvider.ProductName);
        Logging.Default.Verbose("Reading users by role group.", roleGroup, productID);
        using InternalSecurityReadOnlyContext internalSecurityReadOnlyContext = new InternalSecurityReadOnlyContext();
        // The product ID here comes from GetProductID on the product name, while the membership
        // filter below uses ProductDataProvider.ProductID directly.
        int[] roleIDs = (from r in internalSecurityReadOnlyContext.RoleGroups
            where r.GroupName == roleGroup && r.ProductID == productID
            select r.RoleID).ToArray();
        // These IQueryable pieces stay deferred and are composed into the final query, which runs
        // at the ToList below. Only roleIDs is already loaded into memory.
        IQueryable<int> roleUserIDs = (from r in internalSecurityReadOnlyContext.UsersInRoles
            join m in internalSecurityReadOnlyContext.Memberships
                    .Where(m => m.ProductID == ProductDataProvider.ProductID && m.Enabled == true)
                on r.UserID equals m.UserID
            where roleIDs.Contains(r.RoleID)
            select r.UserID).Distinct();
        IQueryable<int> userIDs = roleUserIDs;
        if (filterByMedicalGroupRestrictions)
        {
            IQueryable<int> activeUserMedicalGroupIDs = (from umg in internalSecurityReadOnlyContext.UsersInMedicalGroups
                where umg.UserID == AuthenticationSessionProvider.Current.GetActiveUsersID()
                select umg.MedicalGroupID);
            // For example, if the active user belongs to groups 3 and 5, a role user in group 5 is
            // kept and one only in group 7 is dropped.
            IQueryable<int> usersSharingAGroup = (from m in internalSecurityReadOnlyContext.UsersInMedicalGroups
                where activeUserMedicalGroupIDs.Contains(m.MedicalGroupID)
                select m.UserID).Distinct();
            userIDs = roleUserIDs.Intersect(usersSharingAGroup);
            // This match is by role name alone, with no product condition, and it applies only
            // when filtering is on. Unfiltered calls therefore still include admin-role users.
            IQueryable<int> adminRoleUserIDs = (from r in internalSecurityReadOnlyContext.UsersInRoles
                where r.RoleName == PacsRisAdminStr
                select r.UserID).Distinct();
            userIDs = userIDs.Except(adminRoleUserIDs);
        }

        // The grouping runs in memory after ToList and keeps the first entry for each UserID.
        // IsVendor, IsLdapUser, OID and AccountType are not copied, so they keep their default
        // values.
        return (from u in (from u in internalSecurityReadOnlyContext.Users
                    where u.NonHumanAccount == false && userIDs.Contains(u.UserID)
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
                        WorkPhone = u.WorkPhone
                    }).ToList()
                group u by u.UserID
                into g
                select g.First()).ToArray();
    }

    UserInfo[] IUserCombined.GetAllUsersByRole(int roleId, bool includeUsersNotAuthorizedForThisProduct)
    {
        string productName = ProductDataProvider.ProductName;
        // When the flag is set, null is passed in place of the current product name.
        if (includeUsersNotAuthorizedForThisProduct)
        {
            productName = null;
        }

        return GetUsersByRole(roleId, productName);
    }
}
