/*
 * Guards most facility data operations with an authorization check before forwarding them to a
 * provider cached at type initialization. Reads and listings need only an authenticated caller via
 * Authorize. Saving, deleting, setting the default and changing aliases need the EditDepartments
 * application permission. Deletion also looks the facility up first and writes an audit entry
 * after the delete.
 */
using System;
using Meltavex.Instrumentation;
using Meltavex.Instrumentation.LoggingContext;

namespace Meltavex.Security;

public class FacilityDataService : MarshalByRefObject, IFacilityData
{
    private static IFacilityData _FacilityData = FacilityDataProvider.Current;

    /// <summary>
    /// Listing all facilities needs only an authenticated caller, and the provider's array is
    /// returned as is.
    /// </summary>
    FacilityInfo[] IFacilityData.GetAllFacilities()
    {
        AuthorizationProvider.Current.Authorize();

        return _FacilityData.GetAllFacilities();
    }

    FacilityInfo[] IFacilityData.GetFacilities(FacilityFilter filter)
    {
        AuthorizationProvider.Current.Authorize();

        return _FacilityData.GetFacilities(filter);
    }

    FacilityInfo[] IFacilityData.GetFacilitiesForUser()
    {
        AuthorizationProvider.Current.Authorize();

        return _FacilityData.GetFacilitiesForUser();
    }

    FacilityInfo[] IFacilityData.GetFacilitiesForUser(FacilityFilter filter)
    {
        return null;
    }

    FacilityInfo[] IFacilityData.GetUserFacilities(int userID)
    {
        AuthorizationProvider.Current.Authorize();

        return _FacilityData.GetUserFacilities(userID);
    }

    void IFacilityData.SetUserFacilities(int userID, int[] facilityIDs)
    {
        AuthorizationProvider.Current.Authorize();

        _FacilityData.SetUserFacilities(userID, facilityIDs);
    }

    FacilityInfo IFacilityData.GetFacility(int facilityID)
    {
        AuthorizationProvider.Current.Authorize();

        return _FacilityData.GetFacility(facilityID);
    }

    FacilityInfo[] IFacilityData.FindFacility(string nameOrAlias, string patientGroup)
    {
        AuthorizationProvider.Current.Authorize();

        return _FacilityData.FindFacility(nameOrAlias, patientGroup);
    }

    FacilityInfo IFacilityData.SaveFacility(Facility facility)
    {
        // Writes need the EditDepartments permission rather than plain authentication, and the
        // check runs before the provider is touched.
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.EditDepartments);

        return _FacilityData.SaveFacility(facility);
    }

    FacilityImageInfo IFacilityData.GetFacilityImageInfo(int facilityID)
    {
        AuthorizationProvider.Current.Authorize();

        return _FacilityData.GetFacilityImageInfo(facilityID);
    }

    FacilityImageData IFacilityData.GetFacilityImages(int facilityID)
    {
        AuthorizationProvider.Current.Authorize();

        return _FacilityData.GetFacilityImages(facilityID);
    }

    void IFacilityData.DeleteFacility(int facilityID)
    {
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.EditDepartments);

        var facility = _FacilityData.GetFacility(facilityID); // We need the name for auditing

        _FacilityData.DeleteFacility(facilityID);

        // The audit is written only after DeleteFacility returns, so a throwing delete leaves no
        // audit entry. The facility ID is stored in the context as a string.
        var context = new FacilityContext { FacilityID = facility.FacilityID.ToString(), FacilityName = facility.Name };
        // The second argument is an empty string, and the acting user's name comes from the
        // current authentication session.
        Logging.Default.Audit("Delete Facility", string.Empty, AuthenticationSessionProvider.Current.GetActiveUsersName(), context);
    }

    int? IFacilityData.GetDefaultFacilityID()
    {
        AuthorizationProvider.Current.Authorize();

        return _FacilityData.GetDefaultFacilityID();
    }

    /// <summary>
    /// Changing the default facility is a write and so needs EditDepartments, while reading it
    /// through GetDefaultFacilityID needs only Authorize.
    /// </summary>
    void IFacilityData.SetDefaultFacility(int facilityID)
    {
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.EditDepartments);

        _FacilityData.SetDefaultFacility(facilityID);
    }

    FacilityAliasInfo[] IFacilityData.GetFacilityAliases(int? facilityID, string alias)
    {
        AuthorizationProvider.Current.Authorize();

        return _FacilityData.GetFacilityAliases(facilityID, alias);
    }

    void IFacilityData.SaveFacilityAlias(int facilityID, string alias)
    {
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.EditDepartments);

        _FacilityData.SaveFacilityAlias(facilityID, alias);
    }

    void IFacilityData.DeleteFacilityAlias(int facilityID, string alias)
    {
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.EditDepartments);

        _FacilityData.DeleteFacilityAlias(facilityID, alias);
    }

    /// <summary>
    /// This member is public rather than an explicit implementation, so it can be called directly
    /// on a FacilityDataService reference. The nullable bool from the provider is passed through
    /// unchanged.
    /// </summary>
    public bool? FacilityIsBeingUsed(int facilityID)
    {
        AuthorizationProvider.Current.Authorize();

        return _FacilityData.FacilityIsBeingUsed(facilityID);
    }
}
