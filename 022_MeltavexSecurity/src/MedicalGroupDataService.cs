/*
 * Serves three medical-group interfaces from one provider cached at type initialization: group
 * records, membership of facilities, patient groups and users, and privileges. Reads call
 * Authorize and need only an authenticated caller. Each create, save, delete, add or remove
 * requires the EditMedicalGroups permission before the provider is touched. Deleting a group also
 * refuses to remove the last remaining one.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Meltavex.Instrumentation;

namespace Meltavex.Security;

public class MedicalGroupDataService : MarshalByRefObject, IMedicalGroupData, IMedicalGroupMembership, IMedicalGroupPrivileges
{
    /// <summary>
    /// The field's type also exposes the membership and privilege calls, so one instance answers
    /// all three interfaces. Being readonly keeps it fixed after type initialization.
    /// </summary>
    private static readonly IMedicalGroupData _medicalGroupData = MedicalGroupDataProvider.Current;

    #region IMedicalGroupData

    MedicalGroupInfo[] IMedicalGroupData.GetAllMedicalGroups()
    {
        AuthorizationProvider.Current.Authorize();

        return _medicalGroupData.GetAllMedicalGroups();
    }

    MedicalGroupInfo[] IMedicalGroupData.ForceGetAllMedicalGroups()
    {
        AuthorizationProvider.Current.Authorize();

        return _medicalGroupData.ForceGetAllMedicalGroups();
    }

    MedicalGroupInfo IMedicalGroupData.GetMedicalGroup(int medicalGroupID)
    {
        AuthorizationProvider.Current.Authorize();

        return _medicalGroupData.GetMedicalGroup(medicalGroupID);
    }

    /// <summary>
    /// Creation needs EditMedicalGroups, and the created group's info comes back from the provider.
    /// </summary>
    MedicalGroupInfo IMedicalGroupData.CreateMedicalGroup(MedicalGroup medicalGroup)
    {
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.EditMedicalGroups);

        return _medicalGroupData.CreateMedicalGroup(medicalGroup);
    }

    MedicalGroupInfo IMedicalGroupData.SaveMedicalGroup(MedicalGroup medicalGroup)
    {
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.EditMedicalGroups);

        return _medicalGroupData.SaveMedicalGroup(medicalGroup);
    }

    void IMedicalGroupData.DeleteMedicalGroup(int medicalGroupID)
    {
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.EditMedicalGroups);

        // All groups are fetched and counted with LINQ. With one group the call throws
        // ApplicationException; with two or more it proceeds. The count covers every group and
        // does not check whether medicalGroupID is among them.
        if (_medicalGroupData.GetAllMedicalGroups().Count() <= 1)
        {
            throw new ApplicationException("The last medical group cannot be removed. Create another medical group to remove this one.");
        }
        _medicalGroupData.DeleteMedicalGroup(medicalGroupID);
    }

    #endregion

    #region IMedicalGroupMembership

    void IMedicalGroupMembership.AddFacilityToMedicalGroup(int medicalGroupID, int facilityID)
    {
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.EditMedicalGroups);

        _medicalGroupData.AddFacilityToMedicalGroup(medicalGroupID, facilityID);
    }

    void IMedicalGroupMembership.RemoveFacilityFromMedicalGroup(int medicalGroupID, int facilityID)
    {
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.EditMedicalGroups);

        _medicalGroupData.RemoveFacilityFromMedicalGroup(medicalGroupID, facilityID);
    }

    void IMedicalGroupMembership.AddPatientGroupToMedicalGroup(int medicalGroupID, int patientGroupID)
    {
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.EditMedicalGroups);

        _medicalGroupData.AddPatientGroupToMedicalGroup(medicalGroupID, patientGroupID);
    }

    void IMedicalGroupMembership.RemovePatientGroupFromMedicalGroup(int medicalGroupID, int patientGroupID)
    {
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.EditMedicalGroups);

        _medicalGroupData.RemovePatientGroupFromMedicalGroup(medicalGroupID, patientGroupID);
    }

    void IMedicalGroupMembership.AddUserToMedicalGroup(int medicalGroupID, int userID)
    {
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.EditMedicalGroups);

        _medicalGroupData.AddUserToMedicalGroup(medicalGroupID, userID);
    }

    async Task IMedicalGroupMembership.AddUserToMedicalGroupAsync(int medicalGroupID, int userID)
    {
        // The async permission check is awaited before the add, so a failing check faults the
        // returned task and the user is never added.
        await Security.AuthorizationProvider.Current.AuthorizeAppPermissionAsync(Permission.EditMedicalGroups).ConfigureAwait(false);

        await _medicalGroupData.AddUserToMedicalGroupAsync(medicalGroupID, userID).ConfigureAwait(false);
    }

    void IMedicalGroupMembership.RemoveUserFromMedicalGroup(int medicalGroupID, int userID)
    {
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.EditMedicalGroups);

        _medicalGroupData.RemoveUserFromMedicalGroup(medicalGroupID, userID);
    }

    /// <summary>
    /// Membership listings need only Authorize, in contrast to the EditMedicalGroups check on the
    /// add and remove calls above.
    /// </summary>
    UserInfo[] IMedicalGroupMembership.GetUsers(int medicalGroupID)
    {
        AuthorizationProvider.Current.Authorize();

        return _medicalGroupData.GetUsers(medicalGroupID);
    }

    FacilityInfo[] IMedicalGroupMembership.GetFacilities(int medicalGroupID)
    {
        AuthorizationProvider.Current.Authorize();

        return _medicalGroupData.GetFacilities(medicalGroupID);
    }

    PatientGroupInfo[] IMedicalGroupMembership.GetPatientGroups(int medicalGroupID)
    {
        AuthorizationProvider.Current.Authorize();

        return _medicalGroupData.GetPatientGroups(medicalGroupID);
    }
    #endregion

    #region IMedicalGroupPrivileges

    MedicalGroupPrivilegeInfo[] IMedicalGroupPrivileges.GetMedicalGroupPrivileges(int groupID)
    {
        AuthorizationProvider.Current.Authorize();

        return _medicalGroupData.GetMedicalGroupPrivileges(groupID);
    }

    /// <summary>
    /// Saving a privilege requires EditMedicalGroups, and the stored privilege info is returned
    /// from the provider.
    /// </summary>
    MedicalGroupPrivilegeInfo IMedicalGroupPrivileges.SaveMedicalGroupPrivilege(MedicalGroupPrivilege privilege)
    {
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.EditMedicalGroups);

        return _medicalGroupData.SaveMedicalGroupPrivilege(privilege);
    }

    /// <summary>
    /// A single privilege is identified by a long ID, while DeleteMedicalGroupPrivileges below
    /// takes the group's int ID instead.
    /// </summary>
    void IMedicalGroupPrivileges.DeleteMedicalGroupPrivilege(long privilegeID)
    {
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.EditMedicalGroups);

        _medicalGroupData.DeleteMedicalGroupPrivilege(privilegeID);
    }

    void IMedicalGroupPrivileges.DeleteMedicalGroupPrivileges(int groupID)
    {
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.EditMedicalGroups);

        _medicalGroupData.DeleteMedicalGroupPrivileges(groupID);
    }

    /// <summary>
    /// Privilege checks need only Authorize. This form passes no user, while the overload below
    /// names the user by ID.
    /// </summary>
    bool IMedicalGroupPrivileges.HasPrivilege(MedicalGroupPrivileges privilege)
    {
        AuthorizationProvider.Current.Authorize();

        return _medicalGroupData.HasPrivilege(privilege);
    }

    bool IMedicalGroupPrivileges.HasPrivilege(MedicalGroupPrivileges privilege, int userID)
    {
        AuthorizationProvider.Current.Authorize();

        return _medicalGroupData.HasPrivilege(privilege, userID);
    }

    #endregion
}
