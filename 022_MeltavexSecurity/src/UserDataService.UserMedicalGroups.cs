/*
 * Returns a user's medical groups from _Users after a plain Authorize() check.
 */
namespace Meltavex.Security;

public partial class UserDataService : IUserMedicalGroups
{
    MedicalGroupInfo[] IUserMedicalGroups.GetMedicalGroups(int userID)
    {
        AuthorizationProvider.Current.Authorize();
        return ((IUserMedicalGroups)_Users).GetMedicalGroups(userID);
    }
}
