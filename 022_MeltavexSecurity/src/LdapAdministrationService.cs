/*
 * Fronts the LDAP administration provider, cached once at type initialization, with a permission
 * check ahead of each call. Directory, password and role-map administration, plus user migration,
 * require the ConfigurationManager permission. Medical-group maps require EditMedicalGroups.
 * Connection tests and group or user lookups require only Authorize. Every member forwards its
 * arguments unchanged and returns the provider's result, and deriving from MarshalByRefObject lets
 * callers in another application domain reach it through a proxy.
 */
using Meltavex.Instrumentation;

namespace Meltavex.Security;

using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;

public class LdapAdministrationService : MarshalByRefObject, ILdapAdministration
{
    private static ILdapAdministration _LdapAdministration = LdapAdministrationProvider.Current;

    #region Create and edit administration data

    /// <summary>
    /// Each member in this region checks its permission before the provider call, so if the check
    /// throws, the provider is never reached. Directories and role maps use ConfigurationManager.
    /// </summary>
    LdapDirectoryInfo[] ILdapAdministration.GetAllLdapDirectories()
    {
        // Check that the user has the appropriate privilege.
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.ConfigurationManager);

        return _LdapAdministration.GetAllLdapDirectories();
    }

    LdapDirectoryInfo ILdapAdministration.GetLdapDirectoryByID(LdapDirectory directory)
    {
        // Check that the user has the appropriate privilege.
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.ConfigurationManager);

        return _LdapAdministration.GetLdapDirectoryByID(directory);
    }

    void ILdapAdministration.DeleteLdapDirectoryByID(LdapDirectory directory)
    {
        // Check that the user has the appropriate privilege.
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.ConfigurationManager);

        _LdapAdministration.DeleteLdapDirectoryByID(directory);
    }

    /// <summary>
    /// A password is set under the same ConfigurationManager check as other directory edits, and
    /// the provider's int result is returned as is.
    /// </summary>
    int ILdapAdministration.SetLdapDirectoryPassword(LdapDirectoryPassword directoryPassword)
    {
        // Check that the user has the appropriate privilege.
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.ConfigurationManager);

        return _LdapAdministration.SetLdapDirectoryPassword(directoryPassword);
    }

    int ILdapAdministration.SaveLdapDirectory(LdapDirectoryInfo ldapDirectoryInfo)
    {
        // Check that the user has the appropriate privilege.
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.ConfigurationManager);

        return _LdapAdministration.SaveLdapDirectory(ldapDirectoryInfo);
    }

    RoleToLdapMapInfo[] ILdapAdministration.GetRoleToLdapMaps(LdapDirectory ldapDirectory)
    {
        // Check that the user has the appropriate privilege.
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.ConfigurationManager);

        return _LdapAdministration.GetRoleToLdapMaps(ldapDirectory);
    }

    RoleToLdapMapInfo ILdapAdministration.GetRoleToLdapMapByID(RoleLdapMapID roleLdapMap)
    {
        // Check that the user has the appropriate privilege.
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.ConfigurationManager);

        return _LdapAdministration.GetRoleToLdapMapByID(roleLdapMap);
    }

    void ILdapAdministration.DeleteRoleToLdapMapByID(RoleLdapMapID roleLdapMap)
    {
        // Check that the user has the appropriate privilege.
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.ConfigurationManager);

        _LdapAdministration.DeleteRoleToLdapMapByID(roleLdapMap);
    }

    int ILdapAdministration.SaveRoleToLdapMap(RoleToLdapMapInfo roleToLdapMapInfo)
    {
        // Check that the user has the appropriate privilege.
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.ConfigurationManager);

        return _LdapAdministration.SaveRoleToLdapMap(roleToLdapMapInfo);
    }

    /// <summary>
    /// Medical-group maps are guarded by EditMedicalGroups instead of ConfigurationManager,
    /// matching the permission MedicalGroupDataService uses for group edits.
    /// </summary>
    MedicalGroupToLdapMapInfo[] ILdapAdministration.GetMedicalGroupToLdapMaps(LdapDirectory ldapDirectory)
    {
        // Check that the user has the appropriate privilege.
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.EditMedicalGroups);

        return _LdapAdministration.GetMedicalGroupToLdapMaps(ldapDirectory);
    }

    void ILdapAdministration.DeleteMedicalGroupToLdapMapByID(MedicalGroupLdapMapId medicalGroupLdapMap)
    {
        // Check that the user has the appropriate privilege.
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.EditMedicalGroups);

        _LdapAdministration.DeleteMedicalGroupToLdapMapByID(medicalGroupLdapMap);
    }

    int ILdapAdministration.SaveMedicalGroupToLdapMap(MedicalGroupToLdapMapInfo medicalGroupToLdapMapInfo)
    {
        // Check that the user has the appropriate privilege.
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.EditMedicalGroups);

        return _LdapAdministration.SaveMedicalGroupToLdapMap(medicalGroupToLdapMapInfo);
    }

    #endregion

    /// <summary>
    /// Migration sits outside the region but still demands ConfigurationManager, and the provider's
    /// int result is returned unchanged.
    /// </summary>
    public int MigrateUsersToLdap()
    {
        Security.AuthorizationProvider.Current.AuthorizeAppPermission(Permission.ConfigurationManager);
        return _LdapAdministration.MigrateUsersToLdap();
    }

    /// <summary>
    /// Connection tests require only an authenticated caller, and the encrypted string is handed to
    /// the provider without being read here.
    /// </summary>
    public bool TestLdapConnection(string encryptedString, LdapDirectoryInfo ldapDirectoryInfo)
    {
        AuthorizationProvider.Current.Authorize();
        return _LdapAdministration.TestLdapConnection(encryptedString, ldapDirectoryInfo);
    }

    /// <summary>
    /// The secondary test follows the same authorization rule and forwards the same arguments as
    /// TestLdapConnection.
    /// </summary>
    public bool TestSecondaryLdapConnection(string encryptedString, LdapDirectoryInfo ldapDirectoryInfo)
    {
        AuthorizationProvider.Current.Authorize();
        return _LdapAdministration.TestSecondaryLdapConnection(encryptedString, ldapDirectoryInfo);
    }

    /// <summary>
    /// This is obsolete with error set to true, so compiling a direct call fails; the message gives
    /// SearchResponse serialization as the reason.
    /// </summary>
    [System.Obsolete("SearchResponse cannot be serialized for WFC communication.", true)]
    public SearchResponse RequestLdapResponseForLdapDirectoryID(LdapDirectorySearchRequest searchInfo)
    {
        AuthorizationProvider.Current.Authorize();
        return _LdapAdministration.RequestLdapResponseForLdapDirectoryID(searchInfo);
    }

    [System.Obsolete("SearchResponse cannot be serialized for WFC communication.", true)]
    public SearchResponse RequestLdapResponseWithLdapPwd(ExtendedLdapDirectorySearchRequest searchInfo)
    {
        AuthorizationProvider.Current.Authorize();
        return _LdapAdministration.RequestLdapResponseWithLdapPwd(searchInfo);
    }

    /// <summary>
    /// Group lookups need only Authorize, and the provider's list is returned as is.
    /// </summary>
    public List<LdapGroupDNInfo> GetGroupsDNForLdapDirectoryID(LdapDirectory ldapDirectory)
    {
        AuthorizationProvider.Current.Authorize();
        return _LdapAdministration.GetGroupsDNForLdapDirectoryID(ldapDirectory);
    }

    public List<LdapGroupDNInfo> GetGroupsDNInfosLdapDirectoryInfoWithPwd(LdapDirectoryInfoPassword directoryInfoPassword)
    {
        AuthorizationProvider.Current.Authorize();
        return _LdapAdministration.GetGroupsDNInfosLdapDirectoryInfoWithPwd(directoryInfoPassword);
    }

    /// <summary>
    /// baseDN is passed through to the provider unchanged alongside the directory.
    /// </summary>
    public List<LdapGroupDNInfo> GetSubGroupsDNForLdapDirectory(LdapDirectory ldapDirectory, string baseDN)
    {
        AuthorizationProvider.Current.Authorize();
        return _LdapAdministration.GetSubGroupsDNForLdapDirectory(ldapDirectory, baseDN);
    }

    /// <summary>
    /// shouldIncludeLdapMaps defaults to false, so a call without arguments forwards false to the
    /// provider.
    /// </summary>
    public LdapUserInfo[] GetUsersWithMappedRoles(bool shouldIncludeLdapMaps = false)
    {
        AuthorizationProvider.Current.Authorize();
        return _LdapAdministration.GetUsersWithMappedRoles(shouldIncludeLdapMaps);
    }

    /// <summary>
    /// This is obsolete without the error flag, so callers get only a warning, unlike the
    /// SearchResponse members above.
    /// </summary>
    [Obsolete("Use GetUsersWithMappedRoles instead")]
    public LdapUserDetailInfo[] GetAllUsersWithMappedRoles(bool shouldIncludeLdapMaps = false)
    {
        AuthorizationProvider.Current.Authorize();
        return _LdapAdministration.GetAllUsersWithMappedRoles(shouldIncludeLdapMaps);
    }
}
