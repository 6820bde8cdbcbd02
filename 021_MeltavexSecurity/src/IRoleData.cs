using System.ServiceModel;
using System.Threading.Tasks;
using Meltavex.Security.Filters;

namespace Meltavex.Security
{
    /// <summary>
    /// Provides access to role information.
    /// </summary>
    [ServiceContract]
    public interface IRoleData : IRoleOptions, IRoleLicensing
    {
        /// <summary>
        /// Retrieves all roles defined in the role database.
        /// </summary>
        [OperationContract]
        RoleInfo[] GetRoles();

        [OperationContract(Name = "GetRolesByFilter")]
        RoleInfo[] GetRoles(RoleFilter filter);

        /// <summary>
        /// Retrieves information about a given role, by using its id.
        /// </summary>
        [OperationContract]
        RoleInfo GetRole(int roleID);

        [OperationContract]
        Task<RoleInfo> GetRoleAsync(int roleID);

        /// <summary>
        /// Creates a new role with the given name and no description.
        /// </summary>
        /// <param name="roleName">the name of the role to create.</param>
        [OperationContract]
        RoleInfo CreateRole(string roleName);

        /// <summary>
        /// Creates a new role with the given name.
        /// </summary>
        /// <param name="roleName">the name of the role to create.</param>
        /// <param name="description">the role's description.</param>
        [OperationContract(Name = "CreateRoleByRoleNameDescription")]
        RoleInfo CreateRole(string roleName, string description);

        /// <summary>
        /// Modifies the name of a role.
        /// </summary>
        /// <param name="roleID">the role id of the role to modify</param>
        /// <param name="roleName">the name of the role to modify</param>
        [OperationContract]
        RoleInfo SaveRole(int roleID, string roleName);

        /// <summary>
        /// Modifies the name and description of a role.
        /// </summary>
        /// <param name="roleID">the role id of the role to modify</param>
        /// <param name="roleName">the new role name</param>
        /// <param name="description">the new role description.</param>
        [OperationContract(Name = "SaveRoleByRoleIDRoleNameDescription")]
        RoleInfo SaveRole(int roleID, string roleName, string description);

        /// <summary>
        /// Returns the ID of the role if the role exists.
        /// </summary>
        /// <param name="roleName">the name of the role to determine the ID of</param>
        [OperationContract]
        int? GetRoleID(string roleName);

        /// <summary>
        /// Deletes the role of the specified name, its role options, and removes all users from that role.
        /// </summary>
        /// <param name="roleName">the name of the role to delete.</param>
        [OperationContract]
        void DeleteRole(string roleName);

        /// <summary>
        /// Deletes the role of the specified ID, its role options, and removes all users from that role.
        /// </summary>
        /// <param name="roleID">the name of the role ID to delete.</param>
        [OperationContract(Name = "DeleteRoleByRoleID")]
        void DeleteRole(int roleID);

        /// <summary>
        /// Returns UserInfo array of users in the specified roleID.
        /// </summary>
        /// <param name="roleID">role ID to retrieve users in</param>
        [OperationContract]
        UserInfo[] GetUsers(int roleID);

        [OperationContract]
        UserInfo[] GetEnabledUsers(int roleID);

        [OperationContract]
        UserInfo[] GetUsersUnrestricted(int roleID);

        /// <summary>
        /// Returns UserInfo array of users in the specified role name.
        /// </summary>
        /// <param name="roleName">role name to retrieve users in</param>
        [OperationContract(Name = "GetUsersByRoleName")]
        UserInfo[] GetUsers(string roleName);

        [OperationContract(Name = "GetUsersUnrestrictedByRoleName")]
        UserInfo[] GetUsersUnrestricted(string roleName);
    }

    /// <summary>
    /// Methods to query license counts for roles.
    /// </summary>
    [ServiceContract]
    public interface IRoleLicensing
    {
        /// <summary>
        /// Retrieves the number of licenses currently in use for a given role.
        /// </summary>
        [OperationContract]
        int GetRoleUsedLicenseCount(int roleID);

        /// <summary>
        /// Retrieves the number of licenses available for a given role.
        /// </summary>
        [OperationContract]
        int GetRoleLicenseCount(int roleID);
    }

    /// <summary>
    /// Methods to manage session timeouts for roles.
    /// </summary>
    [ServiceContract]
    public interface IRoleOptions
    {
        /// <summary>
        /// Retrieves the session timeout for a given role.
        /// </summary>
        [OperationContract]
        int GetSessionTimeout(int roleID);

        /// <summary>
        /// Sets the timeout value for a role.
        /// </summary>
        [OperationContract]
        void SetSessionTimeout(int roleID, int sessionTimeout);

        /// <summary>
        /// Returns the default session timeout.
        /// </summary>
        [OperationContract]
        int GetSessionTimeoutDefault();

        /// <summary>
        /// Sets the default session timeout.
        /// </summary>
        [OperationContract]
        void SetSessionTimeoutDefault(int sessionTimeout);
    }

    /// <summary>
    /// Methods to manange role permissions.
    /// </summary>
    [ServiceContract]
    public interface IRolePermissions
    {
        /// <summary>
        /// Retrieves the permissions for a given role.
        /// </summary>
        /// <param name="roleID">ID of role to retrieve permissions for.</param>
        [OperationContract]
        PermissionSet GetPermissions(int roleID);

        [OperationContract]
        Task<PermissionSet> GetPermissionsAsync(int roleID);

        /// <summary>
        /// Retrieves the default permissions for the default admin role.
        /// </summary>
        [OperationContract]
        PermissionSet GetDefaultPermissions();

        /// <summary>
        /// Retrieves the permissions not already assigned to the specified role.
        /// </summary>
        /// <param name="roleID">ID of role to retrieve available permissions for.</param>
        [OperationContract]
        PermissionSet GetAvailablePermissions(int roleID);

        [OperationContract]
        Task<PermissionSet> GetAvailablePermissionsAsync(int roleID);

        /// <summary>
        /// Revokes the specified permissions from the specified role.
        /// </summary>
        [OperationContract]
        void RevokePermissions(int roleID, string[] permissions);
    }

    /// <summary>
	/// The available permission to assign to Roles
	/// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public enum Permission
	{
        /// <summary>
        /// Control services permission allow role to start, stop, or restart services
        /// </summary>
        [System.Runtime.Serialization.EnumMember()]
        ControlServices,
        /// <summary>
        /// ModifyMedicalGroups permission to create/edit/delete medical groups and their
        /// associations.
        /// </summary>
        [System.Runtime.Serialization.EnumMember()]
        ModifyMedicalGroups,
        /// <summary>
        /// Permission to create/edit/delete roles and their associations to
        /// users.
        /// </summary>
        [System.Runtime.Serialization.EnumMember()]
        ModifyRoles,
        /// <summary>
        /// Permission to create/edit/delete users and their association with medical
        /// groups.
        /// </summary>
        [System.Runtime.Serialization.EnumMember()]
        ModifyUsers,
        /// <summary>
        /// Permission to create/edit/delete patient group data.
        /// </summary>
        [System.Runtime.Serialization.EnumMember()]
        ModifyPatientGroups,
        /// <summary>
        /// Permission to create/edit/delete facilities.
        /// </summary>
        [System.Runtime.Serialization.EnumMember()]
        ModifyFacilities,
        /// <summary>
        /// Permissions to create/edit/delete default user profile settings.
        /// </summary>
        [System.Runtime.Serialization.EnumMember()]
        ModifyDefaultProfiles,
        /// <summary>
        /// Permission to create/edit/delete security settings.
        /// </summary>
        [System.Runtime.Serialization.EnumMember()]
        ModifySecuritySettings,
        /// <summary>
        /// Permission to request emergency access through Meltavex.Security.Windows.
        /// </summary>
        [System.Runtime.Serialization.EnumMember()]
        AllowEmergencyAccess,
        /// <summary>
        /// Weird wildcard that grants ViewMedicalGroupData access.
        /// </summary>
        [System.Runtime.Serialization.EnumMember()]
        ViewAllData,
        /// <summary>
        /// Grants this user the ability to view all accessable data about the patients
        /// in their medical groups.
        /// </summary>
        [System.Runtime.Serialization.EnumMember()]
        ViewMedicalGroupData,
        /// <summary>
        /// Modify Procedure Codes options
        /// </summary>
        [System.Runtime.Serialization.EnumMember()]
        ModifyProcedureCodes,
        /// <summary>
        /// Ability to view and/or modify Auto-Link To Composite Study settings for users in OTHER products.
        /// </summary>
        [System.Runtime.Serialization.EnumMember()]
        ModifyUsersInOtherProducts,
        [System.Runtime.Serialization.EnumMember()]
        AadminProfileRead,
        [System.Runtime.Serialization.EnumMember()]
        AccessNSSuites,
        [System.Runtime.Serialization.EnumMember()]
        AccessRoles,
        [System.Runtime.Serialization.EnumMember()]
        AccessUserAccounts,
        [System.Runtime.Serialization.EnumMember()]
        AccessUserGroups,
        [System.Runtime.Serialization.EnumMember()]
        AdminModifyAdminUser,
        [System.Runtime.Serialization.EnumMember()]
        BreakTheGlass,
        [System.Runtime.Serialization.EnumMember()]
        ConfigurationManager,
        [System.Runtime.Serialization.EnumMember()]
        EditDepartments,
        [System.Runtime.Serialization.EnumMember()]
        EditMedicalGroups,
        [System.Runtime.Serialization.EnumMember()]
        EditSite,
        [System.Runtime.Serialization.EnumMember()]
        EditUser,
        [System.Runtime.Serialization.EnumMember()]
        EmergencyAccess,
        [System.Runtime.Serialization.EnumMember()]
        HonorReferringInMedicalGroupRestrictions,
        [System.Runtime.Serialization.EnumMember()]
        IgnoreMedicalGroupRestrictions,
        [System.Runtime.Serialization.EnumMember()]
        ManageRoles,
        [System.Runtime.Serialization.EnumMember()]
        ManageUsers,
        [System.Runtime.Serialization.EnumMember()]
        RemoteAdmin,
        [System.Runtime.Serialization.EnumMember()]
        SaveUsers,
        [System.Runtime.Serialization.EnumMember()]
        ViewMedicalGroups
    }
}
