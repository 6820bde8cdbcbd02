using System.ServiceModel;

namespace Meltavex.Security
{
    /// <summary>
    /// Provides method to manage medical group data.
    /// </summary>
    [ServiceContract]
    public interface IMedicalGroupData : IMedicalGroupMembership, IMedicalGroupPrivileges
    {
        /// <summary>
        /// These CRUD operations extend the membership and privilege contracts, so one
        /// IMedicalGroupData endpoint serves all three.
        /// </summary>
        [OperationContract]
        MedicalGroupInfo[] GetAllMedicalGroups();

        [OperationContract]
        MedicalGroupInfo[] ForceGetAllMedicalGroups();
        /// <summary>
        /// Takes a plain ID, while create and save take a full MedicalGroup object.
        /// </summary>
        [OperationContract]
        MedicalGroupInfo GetMedicalGroup(int medicalGroupID);
        /// <summary>
        /// Create and Save both return the stored group info, so a caller can read back
        /// server-assigned values from the result.
        /// </summary>
        [OperationContract]
        MedicalGroupInfo  CreateMedicalGroup(MedicalGroup medicalGroup);
        /// <summary>
        /// Updates an existing group; creation goes through CreateMedicalGroup.
        /// </summary>
        [OperationContract]
        MedicalGroupInfo SaveMedicalGroup(MedicalGroup medicalGroup);
        /// <summary>
        /// Deletes by ID; what happens to the group's memberships and privileges is left to the
        /// server.
        /// </summary>
        [OperationContract]
        void DeleteMedicalGroup(int medicalGroupID);
    }

    /// <summary>
    /// Provides methods to manipulate medical group membership.
    /// </summary>
    [ServiceContract]
    public interface IMedicalGroupMembership
    {
        /// <summary>
        /// Each membership change is a pair of IDs. Adding and removing are separate operations
        /// rather than one set-state call.
        /// </summary>
        [OperationContract]
        void AddFacilityToMedicalGroup(int medicalGroupID, int facilityID);
        /// <summary>
        /// Reverse of AddFacilityToMedicalGroup for the same pair of IDs.
        /// </summary>
        [OperationContract]
        void RemoveFacilityFromMedicalGroup(int medicalGroupID, int facilityID);
        /// <summary>
        /// Links a patient group to a medical group by their IDs.
        /// </summary>
        [OperationContract]
        void AddPatientGroupToMedicalGroup(int medicalGroupID, int patientGroupID);
        /// <summary>
        /// Reverse of AddPatientGroupToMedicalGroup for the same pair of IDs.
        /// </summary>
        [OperationContract]
        void RemovePatientGroupFromMedicalGroup(int medicalGroupID, int patientGroupID);
        /// <summary>
        /// Links a user to a medical group by their IDs.
        /// </summary>
        [OperationContract]
        void AddUserToMedicalGroup(int medicalGroupID, int userID);

        [OperationContract]
        System.Threading.Tasks.Task AddUserToMedicalGroupAsync(int medicalGroupID, int userID);
        /// <summary>
        /// Reverse of AddUserToMedicalGroup for the same pair of IDs.
        /// </summary>
        [OperationContract]
        void RemoveUserFromMedicalGroup(int medicalGroupID, int userID);

        /// <summary>
        /// Query methods that list one kind of member of the given medical group.
        /// </summary>
        [OperationContract]
        UserInfo[] GetUsers(int medicalGroupID);
        /// <summary>
        /// This GetFacilities takes a medical group ID, unlike IFacilityData.GetFacilities, which
        /// takes a filter.
        /// </summary>
        [OperationContract]
        FacilityInfo[] GetFacilities(int medicalGroupID);
        /// <summary>
        /// Returns the patient groups linked to the given medical group.
        /// </summary>
        [OperationContract]
        PatientGroupInfo[] GetPatientGroups(int medicalGroupID);
    }

    /// <summary>
    /// Provides methods to manipulate medical group privileges.
    /// </summary>
    [ServiceContract]
    public interface IMedicalGroupPrivileges
    {
        /// <summary>
        /// Returns all medical group privileges that applies to the given group. Warming: excludes any
        /// medical group privileges that applies to medical groups the user is not a member of.
        /// Prefer using UserPrivileges to apply these limits.
        /// </summary>
        /// <param name="groupID">ID of a medical group to retrieve privileges for.</param>
        [OperationContract]
        MedicalGroupPrivilegeInfo[] GetMedicalGroupPrivileges(int groupID);

        /// <summary>
        /// Saves medical group privilege information.
        /// </summary>
        /// <param name="privilege">The privilege information to save.</param>
        [OperationContract]
        MedicalGroupPrivilegeInfo SaveMedicalGroupPrivilege(MedicalGroupPrivilege privilege);

        /// <summary>
        /// Deletes medical group privilege information.
        /// </summary>
        /// <param name="privilegeID">ID of the privilege to delete.</param>
        [OperationContract]
        void DeleteMedicalGroupPrivilege(long privilegeID);

        /// <summary>
        /// Deletes all medical group privilege information for the specified medical group.
        /// </summary>
        /// <param name="groupID">ID of the medical group to delete privileges of.</param>
        [OperationContract]
        void DeleteMedicalGroupPrivileges(int groupID);

        /// <summary>
        /// This function returns true if the medical group contains 
        /// the specified privilege.
        /// </summary>
        /// <remarks>
        /// If privilege is a VIEW privilege, the user is checked for its view
        /// limitations.  For example, if a user is a member of a referring medical group,
        /// and they have the privilege ReferringViewPatientsInMedGroup, then
        /// they are only allowed to view patients in that medical group.
        /// </remarks>
        /// <param name="privilege">The privilege to check for.</param>
        [OperationContract]
        bool HasPrivilege(MedicalGroupPrivileges privilege);

        /// <summary>
        /// Determines if the user has the specified privilege.
        /// </summary>
        /// <param name="privilege">The medical group privilege to check</param>
        /// <param name="userID">specified user, medical group is owned by this user</param>
        [OperationContract(Name = "HasPrivilegeByPrivilegeUserID")]
        bool HasPrivilege(MedicalGroupPrivileges privilege, int userID);
    }
}
