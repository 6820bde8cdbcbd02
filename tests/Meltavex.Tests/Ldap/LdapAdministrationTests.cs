using System;
using System.Linq;
using System.Security;
using Meltavex.Security;
using Xunit;

namespace Meltavex.Tests.Ldap
{
    public class LdapAdministrationTests : LdapTest
    {
        /// <summary>The administration service as the host serves it, called under the service's own (system) session.</summary>
        [Fact]
        public void DirectoryIsSavedTested_GroupsAndMappedUsersAreListed()
        {
            ILdapAdministration service = new LdapAdministrationService();
            Assert.Throws<SecurityException>(() => service.GetAllLdapDirectories());
            AttachSystemSession();

            var directory = NewDirectory();
            directory.ID = service.SaveLdapDirectory(directory);
            service.SetLdapDirectoryPassword(new LdapDirectoryPassword { ID = directory.ID, EncryptedPassword = AdminPassword });
            Assert.Equal("127.0.0.1", service.GetLdapDirectoryByID(new LdapDirectory { ID = directory.ID }).ServerAddress);
            Assert.True(service.TestLdapConnection(null, directory));

            var groups = service.GetGroupsDNForLdapDirectoryID(new LdapDirectory { ID = directory.ID });
            Assert.Equal(new[] { "cn=Radiologists,ou=groups,dc=meltavex,dc=test", "cn=Reviewers,ou=groups,dc=meltavex,dc=test" },
                groups.Select(g => g.GroupDN).OrderBy(dn => dn));

            int role = NewRole("Radiologist");
            var radiologists = groups.Single(g => g.GroupDN.StartsWith("cn=Radiologists")).ID;
            int map = service.SaveRoleToLdapMap(new RoleToLdapMapInfo { RoleID = role, ObjectGuid = radiologists, LdapDirectoryID = directory.ID });
            Assert.Equal(role, service.GetRoleToLdapMapByID(new RoleLdapMapID { ID = map }).RoleID);

            var users = service.GetUsersWithMappedRoles(true);
            Assert.Equal(new[] { "ldap.alice", "ldap.bob" }, users.Select(u => u.UserName).OrderBy(n => n));
            var alice = users.Single(u => u.UserName == "ldap.alice");
            Assert.Equal(("Alice", "Adams", "alice@meltavex.test", "555-0101", "meltavex.test"), (alice.FirstName, alice.LastName, alice.Email, alice.OfficePhone, alice.DomainName));
            Assert.Equal(new[] { role }, alice.RoleIds);
        }

        /// <summary>An existing password user found in a mapped directory group becomes an LDAP user of the directory's domain.</summary>
        [Fact]
        public void MigrateUsersToLdap_TurnsMappedExistingUsersIntoLdapUsers()
        {
            AttachSystemSession();
            var directory = SaveDirectory();
            var groups = Ldap.GetGroupsDNForLdapDirectoryID(new LdapDirectory { ID = directory.ID });
            Ldap.SaveRoleToLdapMap(new RoleToLdapMapInfo { RoleID = NewRole("Reviewer"), ObjectGuid = groups.Single(g => g.GroupDN.StartsWith("cn=Reviewers")).ID, LdapDirectoryID = directory.ID });
            int bob = Scalar("INSERT INTO shared.people_users (user_name, first_name, last_name) VALUES ('ldap.bob', 'Bob', 'Brown') RETURNING user_id");
            Scalar("INSERT INTO shared.people_users (user_name, first_name, last_name) VALUES ('ldap.alice', 'Alice', 'Adams') RETURNING user_id");

            Assert.Equal(1, Ldap.MigrateUsersToLdap());
            Assert.Equal(1, Scalar("SELECT count(*) FROM shared.people_users WHERE is_ldap_user AND use_ad_authentication AND domain = 'meltavex.test'"));
            Assert.Equal(0, Scalar("SELECT count(*) FROM shared.people_users WHERE user_id = @u AND is_ldap_user", ("u", bob)));
        }
    }
}
