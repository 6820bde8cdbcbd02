using System.Linq;
using System.Threading;
using Meltavex.Security;
using Meltavex.Security.Implementation;
using Novell.Directory.Ldap;
using Xunit;

namespace Meltavex.Tests.Ldap
{
    public class LdapSynchronizationTests : LdapTest
    {
        [Fact]
        public void Synchronization_CreatesMappedUsers_ThenFollowsTheirDirectoryGroups()
        {
            AttachSystemSession();
            var directory = SaveDirectory();
            var groups = Ldap.GetGroupsDNForLdapDirectoryID(new LdapDirectory { ID = directory.ID }).ToDictionary(g => g.GroupDN.Split(',')[0], g => g.ID);
            int radiologist = NewRole("Radiologist"), reviewer = NewRole("Reviewer"), cardiology = NewMedicalGroup("Cardiology");
            Ldap.SaveRoleToLdapMap(new RoleToLdapMapInfo { RoleID = radiologist, ObjectGuid = groups["cn=Radiologists"], LdapDirectoryID = directory.ID });
            Ldap.SaveRoleToLdapMap(new RoleToLdapMapInfo { RoleID = reviewer, ObjectGuid = groups["cn=Reviewers"], LdapDirectoryID = directory.ID });
            Ldap.SaveMedicalGroupToLdapMap(new MedicalGroupToLdapMapInfo { MedicalGroupID = cardiology, ObjectGuid = groups["cn=Reviewers"], LdapDirectoryID = directory.ID });
            var job = new LdapUserSynchronizationBackgroundJob();

            Assert.True(job.TryAction(new ManualResetEvent(false)));
            var alice = UserDataProvider.Current.GetUsersByUsernames(new[] { "ldap.alice" }.ToHashSet()).Single();
            Assert.True(alice.IsLdapUser);
            Assert.Equal(("Alice", "Adams", "meltavex.test"), (alice.FirstName, alice.LastName, alice.Domain));
            Assert.Equal(new[] { radiologist, reviewer }, Roles(alice.UserID));
            Assert.Equal(1, Scalar("SELECT count(*) FROM shared.users_in_medical_groups WHERE user_id = @u AND medical_group_id = @g", ("u", alice.UserID), ("g", cardiology)));
            Assert.Empty(UserDataProvider.Current.GetUsersByUsernames(new[] { "ldap.carol" }.ToHashSet()));
            Scalar("UPDATE shared.people_users SET sid = 'S-1-5-21-1-2-3-1001' WHERE user_id = @u RETURNING 1", ("u", alice.UserID));

            // Alice leaves the Reviewers group: the next pass takes away its role and medical group, and keeps her SID.
            ChangeDirectory(c => c.Modify("cn=Reviewers,ou=groups," + Suffix,
                new LdapModification(LdapModification.REPLACE, new LdapAttribute("member", "uid=ldap.bob,ou=people," + Suffix))));
            Assert.True(job.TryAction(new ManualResetEvent(false)));
            Assert.Equal(new[] { radiologist }, Roles(alice.UserID));
            Assert.Equal(0, Scalar("SELECT count(*) FROM shared.users_in_medical_groups WHERE user_id = @u", ("u", alice.UserID)));
            Assert.Equal(1, Scalar("SELECT count(*) FROM shared.people_users WHERE user_id = @u AND sid IS NOT NULL", ("u", alice.UserID)));
        }

        [Fact]
        public void Synchronization_FailsWithoutChangesWhenNoServerAnswers()
        {
            var directory = NewDirectory();
            directory.ServerPort = "1";
            SaveDirectory(directory);
            Ldap.SaveRoleToLdapMap(new RoleToLdapMapInfo { RoleID = NewRole("Radiologist"), ObjectGuid = System.Guid.NewGuid(), LdapDirectoryID = directory.ID });

            Assert.False(new LdapUserSynchronizationBackgroundJob().TryAction(new ManualResetEvent(false)));
            Assert.Equal(0, Scalar("SELECT count(*) FROM shared.people_users WHERE user_name::text LIKE 'ldap.%'"));
        }

        private static int[] Roles(int userID) => ((IUserRoles)UserDataProvider.Current).GetRoles(userID).Select(r => r.RoleID).OrderBy(id => id).ToArray();
    }
}
