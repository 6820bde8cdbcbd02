using System.DirectoryServices.Protocols;
using System.Collections.Generic;
using System.ServiceModel;

namespace Meltavex.Security
{
    /// <summary>
    /// WCF contract for directory-service links and for the role and medical-group mappings that
    /// hang off each directory.
    /// </summary>
    [ServiceContract]
    public interface ILdapAdministration
    {
        /// <summary>
        /// Returns every configured directory; the other operations select a single directory by an
        /// LdapDirectory key.
        /// </summary>
        [OperationContract]
        LdapDirectoryInfo[] GetAllLdapDirectories();

        /// <summary>
        /// Retrieves information about a specific LDAP directory.
        /// </summary>
        /// <param name="directory">LDAP directory to find.</param>
        [OperationContract]
        LdapDirectoryInfo GetLdapDirectoryByID(LdapDirectory directory);

        /// <summary>
        /// Deletes a specific LDAP directory.
        /// </summary>
        /// <param name="directory">LDAP directory to find.</param>
        [OperationContract]
        void DeleteLdapDirectoryByID(LdapDirectory directory);

        /// <summary>
        /// Change the user account name and password for just this LDAP directory
        /// </summary>
        /// <param name="directoryInfo">LDAP directory object.</param>
        [OperationContract]
        int SetLdapDirectoryPassword(LdapDirectoryPassword directoryInfo);

        /// <summary>
        /// Creates or updates a LDAP directory with the given information.
        /// </summary>
        [OperationContract]
        int SaveLdapDirectory(LdapDirectoryInfo ldapDirectoryInfo);

        /// <summary>
        /// Retrieves information about a specific LDAP directory.
        /// </summary>
        /// <param name="ldapDirectory">LDAP directory to get information about.</param>
        [OperationContract]
        RoleToLdapMapInfo[] GetRoleToLdapMaps(LdapDirectory ldapDirectory);

        /// <summary>
        /// Gets a Role To Ldap map.
        /// </summary>
        /// <param name="roleLdapMap"></param>
        /// <returns></returns>
        [OperationContract]
        RoleToLdapMapInfo GetRoleToLdapMapByID(RoleLdapMapID roleLdapMap);

        /// <summary>
        /// Deletes a Role to LDAP map.
        /// </summary>
        /// <param name="roleLdapMap">Map to delete</param>
        [OperationContract]
        void DeleteRoleToLdapMapByID(RoleLdapMapID roleLdapMap);

        /// <summary>
        /// Saves a Role To Ldap Map.
        /// </summary>
        [OperationContract]
        int SaveRoleToLdapMap(RoleToLdapMapInfo roleToLdapMapInfo);

        /// <summary>
        /// Gets the medical group to ldap maps for a given directory.
        /// </summary>
        /// <param name="ldapDirectory">The LDAP directory to get mappings for.</param>
        /// <returns>A list of mappings.</returns>
        [OperationContract]
        MedicalGroupToLdapMapInfo[] GetMedicalGroupToLdapMaps(LdapDirectory ldapDirectory);

        /// <summary>
        /// Deletes the medical group to ldap map.
        /// </summary>
        /// <param name="medicalGroupLdapMap">The id of the map to delete</param>
        [OperationContract]
        void DeleteMedicalGroupToLdapMapByID(MedicalGroupLdapMapId medicalGroupLdapMap);

        /// <summary>
        /// Saves a medical group to ldap map.
        /// </summary>
        [OperationContract]
        int SaveMedicalGroupToLdapMap(MedicalGroupToLdapMapInfo medicalGroupToLdapMapInfo);

        /// <summary>
        /// Test the LDAP connection as provided using the encrypted string provided as a password
        /// </summary>
        /// <param name="encryptedString"></param>
        /// <param name="ldapDirectoryInfo"></param>
        /// <returns></returns>
        [OperationContract]
        bool TestLdapConnection(string encryptedString, LdapDirectoryInfo ldapDirectoryInfo);

        /// <summary>
        /// send ldap search request, use the ldap Id to get extended info of the ldap directory
        /// </summary>
        /// <param name="searchInfo"></param>
        /// <returns></returns>                
        [OperationContract]
        SearchResponse RequestLdapResponseForLdapDirectoryID(LdapDirectorySearchRequest searchInfo);

        /// <param name="searchInfo"></param>
        /// <returns></returns>
        /// <remarks>Use this function when the client has the LDAPDirectory information, but has
        /// not been saved in the database yet.</remarks>
        [OperationContract]
        SearchResponse RequestLdapResponseWithLdapPwd(ExtendedLdapDirectorySearchRequest searchInfo);



        /// <summary>
        /// Get all the group DN of a specific LDAP directory.
        /// </summary>
        /// <param name="ldapDirectory">Specific LDAP directory to get group info about.</param>
        /// <returns>List of group frindly names and their DNs</returns>
        /// 
        [OperationContract]
        List<LdapGroupDNInfo> GetGroupsDNForLdapDirectoryID(LdapDirectory ldapDirectory);

        /// <summary>
        /// Get all the available group DNs based on the input Directory information.
        /// </summary>
        /// <param name="directoryInfoPassword">Specific LDAP directory and user credentials to get group info about.</param>
        /// <returns>List of group frindly names and their DNs</returns>
        /// 
        [OperationContract]
        List<LdapGroupDNInfo> GetGroupsDNInfosLdapDirectoryInfoWithPwd(LdapDirectoryInfoPassword directoryInfoPassword);

        /// <summary>
        /// Gets the groups found under <paramref name="baseDN"/> in the directory.
        /// </summary>
        [OperationContract]
        List<LdapGroupDNInfo> GetSubGroupsDNForLdapDirectory(LdapDirectory ldapDirectory, string baseDN);

        /// <summary>
        /// Tests the connection to the directory's secondary server.
        /// </summary>
        [OperationContract]
        bool TestSecondaryLdapConnection(string encryptedString, LdapDirectoryInfo ldapDirectoryInfo);

        /// <summary>
        /// Moves the existing users found in the directories to LDAP authentication; returns how many were moved.
        /// </summary>
        [OperationContract]
        int MigrateUsersToLdap();

        /// <summary>
        /// Gets the directory users that are members of groups mapped to roles.
        /// </summary>
        [OperationContract]
        LdapUserInfo[] GetUsersWithMappedRoles(bool shouldIncludeLdapMaps = false);

        [OperationContract]
        LdapUserDetailInfo[] GetAllUsersWithMappedRoles(bool shouldIncludeLdapMaps = false);
    }
}
