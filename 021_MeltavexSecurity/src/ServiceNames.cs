/*
 * Lists the security service names as one enum, one member per service.
 */
namespace Meltavex.Security
{
    /// <summary>
    /// The names of the security services.
    /// </summary>
    public enum ServiceNames
    {
        /// <summary>
        /// Values count up from zero in declaration order, so this is 0 and SiteManagement is 12;
        /// inserting or reordering members renumbers them.
        /// </summary>
        ProductDataService,
        SecuritySettingsService,
        MedicalGroupDataService,
        RoleDataService,
        AuthenticationService,
        AuthorizationService,
        UserDataService,
        LdapAdministrationService,
        DepartmentDataService,
        ExternalParametersLookupDataService,
        PatientGroupDataService,
        FacilityDataService,
        SiteManagement,
    }
}
