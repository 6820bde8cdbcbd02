/*
 * Guards per-user profile data. Most reads and writes call AuthorizeUser(userID), then forward to
 * _Users cast to IUserProfiles. The AsAdmin variants instead ask the provider whether
 * IsUserInRole("administrator") is true and throw a SecurityException when it is false. Default
 * profiles can be read after a plain Authorize() but are changed only with the AadminProfileRead
 * app permission. DeleteProfile accepts either SaveUsers or authorization for the user.
 */
using System;
using System.Security;

namespace Meltavex.Security;

public partial class UserDataService : IUserProfiles
{
    /// <summary>
    /// includeDefaults and optionalDefaultKey are forwarded unchanged, so the provider decides how
    /// defaults are merged into the result.
    /// </summary>
    ProfileInfo IUserProfiles.GetProfile(int userID, string propertyName, bool includeDefaults, string optionalDefaultKey)
    {
        AuthorizationProvider.Current.AuthorizeUser(userID);
        return ((IUserProfiles)_Users).GetProfile(userID, propertyName, includeDefaults, optionalDefaultKey);
    }

    ProfileInfo IUserProfiles.GetProfile(int userID, string propertyName, bool includeDefaults)
    {
        AuthorizationProvider.Current.AuthorizeUser(userID);
        return ((IUserProfiles)_Users).GetProfile(userID, propertyName, includeDefaults);
    }

    ProfileInfo IUserProfiles.GetProfile(int userID, string propertyName)
    {
        AuthorizationProvider.Current.AuthorizeUser(userID);
        return ((IUserProfiles)_Users).GetProfile(userID, propertyName);
    }

    ProfileInfo[] IUserProfiles.GetProfiles(int userID, bool includeDefaults, string optionalDefaultKey)
    {
        AuthorizationProvider.Current.AuthorizeUser(userID);
        return ((IUserProfiles)_Users).GetProfiles(userID, includeDefaults, optionalDefaultKey);
    }

    ProfileInfo[] IUserProfiles.GetProfiles(int userID, bool includeDefaults)
    {
        AuthorizationProvider.Current.AuthorizeUser(userID);
        return ((IUserProfiles)_Users).GetProfiles(userID, includeDefaults);
    }

    ProfileInfo[] IUserProfiles.GetProfiles(int userID)
    {
        AuthorizationProvider.Current.AuthorizeUser(userID);
        return ((IUserProfiles)_Users).GetProfiles(userID);
    }

    ProfileInfo[] IUserProfiles.GetProfilesByNames(int userID, string[] propertyNames)
    {
        AuthorizationProvider.Current.AuthorizeUser(userID);
        return ((IUserProfiles)_Users).GetProfilesByNames(userID, propertyNames);
    }

    /// <summary>
    /// The archive date is passed through as given, and the same AuthorizeUser check applies as for
    /// current profiles.
    /// </summary>
    ProfileInfo[] IUserProfiles.GetProfilesFromArchive(int userID, DateTime archiveDate)
    {
        AuthorizationProvider.Current.AuthorizeUser(userID);
        return ((IUserProfiles)_Users).GetProfilesFromArchive(userID, archiveDate);
    }

    /// <summary>
    /// The timestamp and archive-date lookups are gated per user just like the profile reads.
    /// </summary>
    DateTime IUserProfiles.GetProfileDateTime(int userID)
    {
        AuthorizationProvider.Current.AuthorizeUser(userID);
        return ((IUserProfiles)_Users).GetProfileDateTime(userID);
    }

    DateTime[] IUserProfiles.GetProfilesArchiveDates(int userID)
    {
        AuthorizationProvider.Current.AuthorizeUser(userID);
        return ((IUserProfiles)_Users).GetProfilesArchiveDates(userID);
    }

    ProfileInfo[] IUserProfiles.GetProfilesAsAdmin(int userID, bool includeDefaults, string optionalDefaultKey)
    {
        // Calls IsUserInRole on the provider directly, not through this service's IUserRoles
        // member, so no Authorize() call runs before the role test. The role is passed as the
        // literal string "administrator".
        if (!((IUserRoles)_Users).IsUserInRole("administrator"))
        {
            throw new SecurityException("Only Administrators are allowed to perform this operation.");
        }
        // Once the role test passes, this calls the same provider GetProfiles as the user path,
        // without an AuthorizeUser check for userID.
        return ((IUserProfiles)_Users).GetProfiles(userID, includeDefaults, optionalDefaultKey);
    }

    /// <summary>
    /// Uses the same role gate as the three-argument AsAdmin overload.
    /// </summary>
    ProfileInfo[] IUserProfiles.GetProfilesAsAdmin(int userID, bool includeDefaults)
    {
        if (!((IUserRoles)_Users).IsUserInRole("administrator"))
        {
            throw new SecurityException("Only Administrators are allowed to perform this operation.");
        }
        return ((IUserProfiles)_Users).GetProfiles(userID, includeDefaults);
    }

    /// <summary>
    /// Uses the same role gate again, with the single-argument provider call.
    /// </summary>
    ProfileInfo[] IUserProfiles.GetProfilesAsAdmin(int userID)
    {
        if (!((IUserRoles)_Users).IsUserInRole("administrator"))
        {
            throw new SecurityException("Only Administrators are allowed to perform this operation.");
        }
        return ((IUserProfiles)_Users).GetProfiles(userID);
    }

    /// <summary>
    /// Default profiles take no user ID, so only Authorize() is called before reading them.
    /// </summary>
    ProfileInfo IUserProfiles.GetDefaultProfile(string propertyName, string optionalDefaultKey)
    {
        AuthorizationProvider.Current.Authorize();
        return ((IUserProfiles)_Users).GetDefaultProfile(propertyName, optionalDefaultKey);
    }

    ProfileInfo IUserProfiles.GetDefaultProfile(string propertyName)
    {
        AuthorizationProvider.Current.Authorize();
        return ((IUserProfiles)_Users).GetDefaultProfile(propertyName);
    }

    ProfileInfo[] IUserProfiles.GetDefaultProfiles(string optionalDefaultKey)
    {
        AuthorizationProvider.Current.Authorize();
        return ((IUserProfiles)_Users).GetDefaultProfiles(optionalDefaultKey);
    }

    ProfileInfo[] IUserProfiles.GetDefaultProfiles()
    {
        AuthorizationProvider.Current.Authorize();
        return ((IUserProfiles)_Users).GetDefaultProfiles();
    }

    /// <summary>
    /// Writing a profile value is gated by AuthorizeUser for the owning userID.
    /// </summary>
    void IUserProfiles.SetProfile(int userID, string propertyName, string value)
    {
        AuthorizationProvider.Current.AuthorizeUser(userID);
        ((IUserProfiles)_Users).SetProfile(userID, propertyName, value);
    }

    /// <summary>
    /// The compressed setter uses the same per-user check and forwards the byte array unchanged.
    /// </summary>
    void IUserProfiles.SetProfileCompressed(int userID, string propertyName, byte[] value)
    {
        AuthorizationProvider.Current.AuthorizeUser(userID);
        ((IUserProfiles)_Users).SetProfileCompressed(userID, propertyName, value);
    }

    /// <summary>
    /// The batch setter runs a single Authorize() check for the whole array.
    /// </summary>
    void IUserProfiles.SetProfiles(ProfileInfo[] profiles)
    {
        AuthorizationProvider.Current.Authorize();
        ((IUserProfiles)_Users).SetProfiles(profiles);
    }

    /// <summary>
    /// Archive writes use the same per-user check as the other setters.
    /// </summary>
    void IUserProfiles.SetProfileArchive(int userID, string propertyName, byte[] value)
    {
        AuthorizationProvider.Current.AuthorizeUser(userID);
        ((IUserProfiles)_Users).SetProfileArchive(userID, propertyName, value);
    }

    void IUserProfiles.DeleteProfile(int userID, string propertyName)
    {
        // this one appears to belong to users but also be available
        // for admins to modify, example for when updating the user
        try
        {
            AuthorizationProvider.Current.AuthorizeAppPermission(Permission.SaveUsers);
        }
        catch
        {
            // Reached when the SaveUsers check throws for any reason. If the caller is also not
            // authorized for userID, this throws and the delete never runs.
            AuthorizationProvider.Current.AuthorizeUser(userID);
        }
        ((IUserProfiles)_Users).DeleteProfile(userID, propertyName);
    }

    /// <summary>
    /// Changing a default needs the AadminProfileRead app permission. The overloads with and
    /// without optionalDefaultKey forward to separate provider members.
    /// </summary>
    void IUserProfiles.SetDefaultProfile(string propertyName, string value, string optionalDefaultKey)
    {
        AuthorizationProvider.Current.AuthorizeAppPermission(Permission.AadminProfileRead);
        ((IUserProfiles)_Users).SetDefaultProfile(propertyName, value, optionalDefaultKey);
    }

    void IUserProfiles.SetDefaultProfile(string propertyName, string value)
    {
        AuthorizationProvider.Current.AuthorizeAppPermission(Permission.AadminProfileRead);
        ((IUserProfiles)_Users).SetDefaultProfile(propertyName, value);
    }

    /// <summary>
    /// Deleting a default uses the same permission as setting one.
    /// </summary>
    void IUserProfiles.DeleteDefaultProfile(string propertyName, string optionalDefaultKey)
    {
        AuthorizationProvider.Current.AuthorizeAppPermission(Permission.AadminProfileRead);
        ((IUserProfiles)_Users).DeleteDefaultProfile(propertyName, optionalDefaultKey);
    }

    void IUserProfiles.DeleteDefaultProfile(string propertyName)
    {
        AuthorizationProvider.Current.AuthorizeAppPermission(Permission.AadminProfileRead);
        ((IUserProfiles)_Users).DeleteDefaultProfile(propertyName);
    }
}
