/*
 * Holds the shared state and helpers of the partial UserDataService class. The class derives from
 * MarshalByRefObject, so it can be used by reference across application domain boundaries. Two
 * static fields take UserDataProvider.Current when the type initializes and back every instance.
 * The helpers enforce the rule guarding administrator users and write the audit entries used by
 * the create and product-authorization paths.
 */
using Meltavex.Instrumentation;
using Meltavex.Instrumentation.Extensions;
using Meltavex.Instrumentation.LoggingContext;
using Meltavex.Security.Extensions;
using System;
using System.Security;
using System.Threading.Tasks;


namespace Meltavex.Security;

public partial class UserDataService : MarshalByRefObject, IUserData, IUserMedicalGroups, IUserRoles, IUserProducts,
    IUserProfiles, IUserAliases, IUserCombined
{
    /// <summary>
    /// Captured from UserDataProvider.Current during type initialization and shared by every
    /// instance.
    /// </summary>
    private static IUserData _Users = UserDataProvider.Current;
    private static IUserCombined _UserCombinedProvider = UserDataProvider.Current;

    /// <summary>
    /// Returns without checking when PreventFilteringByCurrentUserMedicalGroups is set or when the
    /// caller holds AdminModifyAdminUser. Otherwise it throws a SecurityException if the
    /// AdminModifyAdminUser check scoped to userId succeeds.
    /// </summary>
    private async Task AuthorizedToModifyAdministratorUserAsync(int userId)
    {
        if (UserDataProvider.PreventFilteringByCurrentUserMedicalGroups)
        {
            return;
        }

        if (await AuthorizationProvider.Current
            .IsAppPermissionAuthorizedAsync(Permission.AdminModifyAdminUser)
            .ConfigureAwait(false))
        {
            return;
        }

        if (await AuthorizationProvider.Current
            .IsAppPermissionAuthorizedAsync(Permission.AdminModifyAdminUser, userId)
            .ConfigureAwait(false))
        {
            throw new SecurityException("Only Administrators are allowed to perform this operation.");
        }
    }

    private void AuditUserCreation(UserInfo user)
    {
        Logging.Default.Audit("User Created",
            new UserContext()
            {
                UserName = user.UserName
            });
    }

    private void AuditUserAuthorization(int userID, bool userIsAuthorized, string productName)
    {
        // The message follows the requested flag. The user name is read from _Users directly, with
        // no Authorize() call, after the change has been made.
        string message = userIsAuthorized ? "User Added to Product" : "User Removed from Product";
        Logging.Default.Audit(message,
            new UserContext()
            {
                UserName = _Users.GetUser(userID).UserName
            },
            new ProductContext()
            {
                ProductName = productName
            });
    }
}
