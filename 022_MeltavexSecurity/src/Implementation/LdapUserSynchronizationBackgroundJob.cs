/*
 * Reconciles application users with the users, roles and medical groups read from the LDAP
 * administration provider. Each run fetches LDAP users, drops repeated names and loads the
 * matching database users in one lookup. LDAP users with no database match are created and given
 * their roles and valid medical groups. Existing LDAP-flagged users have their role and group
 * memberships compared with LDAP and adjusted both ways.
 */
using Meltavex.BackgroundJobs;
using Meltavex.Instrumentation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Meltavex.Security.Implementation;

/// <summary>
/// Background job that syncs users fetched from the configured LDAP instance with the shared and RIS databases.
/// This done by simply pulling from the LdapUserInfo and creating or editing users, user roles, and user medical groups as needed.
/// This job does not remove users currently in the database but gone from LDAP.
/// </summary>
public class LdapUserSynchronizationBackgroundJob : BackgroundJobBase
{
    public LdapUserSynchronizationBackgroundJob()
        : base("LdapUserSynchronization", ThreadPriority.BelowNormal)
    {
        Interval = TimeSpan.FromMinutes(10);
    }
    #region BackgroundJobBase members

    /// <summary>
    /// Returns false when the quit signal or an exception cuts the run short, and true once every
    /// user has been processed.
    /// </summary>
    public override bool TryAction(WaitHandle quitHandle) => SynchronizeLdapUsers(quitHandle);

    #endregion

    private bool SynchronizeLdapUsers(WaitHandle quitHandle)
    {
        try
        {
            Logging.Default.Verbose("Syncing Ldap users with Shared db and RIS physicians.");

            List<LdapUserInfo> ldapUsers = LdapAdministrationProvider.Current.GetUsersWithMappedRoles(true).ToList();
            // Keeps the first entry for each name using default string equality, so names that
            // differ only in case stay as separate entries.
            ldapUsers = ldapUsers.GroupBy(u => u.UserName).Select(g => g.First()).ToList(); // remove duplicates, just in case. you never know
            HashSet<string> ldapUsernames = new HashSet<string>(ldapUsers.Select(lu => lu.UserName));

            // The result drives both loops below: a new user is one with no match in this array.
            UserInfo[] existingUsers = UserDataProvider.Current.GetUsersByUsernames(ldapUsernames);
            // Both names are uppercased before comparing, so "JSmith" from LDAP matches "jsmith"
            // in the database and is not created again.
            foreach (LdapUserInfo ldapUser in ldapUsers.Where(lu => existingUsers.All(eu => eu.UserName.ToUpper() != lu.UserName.ToUpper())))
            {
                // Waiting up to 200 ms paces the per-user writes, and once quit is signaled the
                // run returns false early; users already created stay in place.
                if (quitHandle.WaitOne(200))
                {
                    return false;
                }

                // Roles and groups are attached using the ID of the returned user, so the user has
                // to be created first.
                UserInfo u = UserDataProvider.Current.CreateLdapUser(ldapUser, true, true);
                foreach (int roleId in ldapUser.RoleIds)
                {
                    ((IUserRoles)UserDataProvider.Current).AddUserToRole(u.UserID, roleId);
                }
                foreach (int medicalGroupId in ldapUser.MedicalGroupIds)
                {
                    bool isMedicalGroupValid = false;
                    // A new context checks that the group ID exists; IDs with no matching row are
                    // skipped without error.
                    using var dbc = new Data.Internal.InternalSecurityContext();
                    isMedicalGroupValid = dbc.MedicalGroups.Any(mg => mg.MedicalGroupID == medicalGroupId);
                    if (isMedicalGroupValid)
                    {
                        ((IMedicalGroupMembership)MedicalGroupDataProvider.Current).AddUserToMedicalGroup(medicalGroupId, u.UserID);
                    }
                }
            }

            // now, go through existing users and add/remove roles and remove medical groups if they differ from LDAP
            foreach (UserInfo existingUser in existingUsers)
            {
                if (quitHandle.WaitOne(200))
                {
                    return false;
                }

                // Users not flagged as LDAP users are left unchanged even when their name appears
                // in LDAP.
                if (existingUser.IsLdapUser)
                {
                    LdapUserInfo? ldapUser = ldapUsers.FirstOrDefault(lu => lu.UserName.Equals(existingUser.UserName, StringComparison.OrdinalIgnoreCase));
                    if (ldapUser is not null)
                    {
                        // get user's roles and medical groups from database
                        int[] dbUserRoles = Array.Empty<int>();
                        int[] dbMedicalGroups = Array.Empty<int>();
                        using (var dbc = new Data.Internal.InternalSecurityContext())
                        {
                            // Current memberships are read in full before any change, so the diffs
                            // below compare against this user's state at the start.
                            dbUserRoles = dbc.UsersInRoles.Where(uir => uir.UserID == existingUser.UserID).Select(uir => uir.RoleID).ToArray();
                            dbMedicalGroups = dbc.UsersInMedicalGroups.Where(uim => uim.UserID == existingUser.UserID).Select(uim => uim.MedicalGroupID).ToArray();
                        }

                        // diff and add/remove
                        foreach (int roleToRemove in dbUserRoles.Except(ldapUser.RoleIds).ToArray())
                        {
                            ((IUserRoles)UserDataProvider.Current).RemoveUserFromRole(existingUser.UserID, roleToRemove);
                        }
                        // For example, database roles {1,2} and LDAP roles {2,3} remove role 1
                        // above, add role 3 here and leave role 2. The ToArray calls fix each set
                        // before the provider edits memberships.
                        foreach (int roleToAdd in ldapUser.RoleIds.Except(dbUserRoles).ToArray())
                        {
                            ((IUserRoles)UserDataProvider.Current).AddUserToRole(existingUser.UserID, roleToAdd);
                        }
                        // Removals are not checked against existing groups; only the additions
                        // below are filtered.
                        foreach (int mgToRemove in dbMedicalGroups.Except(ldapUser.MedicalGroupIds).ToArray())
                        {
                            ((IMedicalGroupMembership)MedicalGroupDataProvider.Current).RemoveUserFromMedicalGroup(mgToRemove, existingUser.UserID);
                        }
                        foreach (int mgToAdd in ldapUser.MedicalGroupIds.Except(dbMedicalGroups).ToArray())
                        {
                            bool isMedicalGroupValid = false;
                            using var dbc = new Data.Internal.InternalSecurityContext();
                            isMedicalGroupValid = dbc.MedicalGroups.Any(mg => mg.MedicalGroupID == mgToAdd);
                            if (isMedicalGroupValid)
                            {
                                ((IMedicalGroupMembership)MedicalGroupDataProvider.Current).AddUserToMedicalGroup(mgToAdd, existingUser.UserID);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            // A failure stops processing the remaining users; this method does not undo changes
            // already made.
            Logging.Default.Error("Error while syncing LDAP users with Shared db and RIS physicians.", e);
            return false;
        }

        return true;
    }
}
