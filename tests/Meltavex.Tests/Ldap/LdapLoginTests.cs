using System;
using System.Text;
using Meltavex.Security;
using Meltavex.Security.Exceptions;
using Xunit;

namespace Meltavex.Tests.Ldap
{
    public class LdapLoginTests : LdapTest
    {
        [Theory]
        [InlineData("ldap.alice", "alice-pass", null, true)]
        [InlineData("ldap.alice", "alice-pass", "meltavex.test", true)]
        [InlineData("ldap.alice", "bob-pass", null, false)]
        [InlineData("ldap.nobody", "alice-pass", null, false)]
        [InlineData("ldap.alice", "alice-pass", "other.domain", false)]
        public void DirectoryChecksThePassword(string userName, string password, string domain, bool accepted)
        {
            SaveDirectory();
            Assert.Equal(accepted, Ldap.AuthenticateUser(userName, domain, Encoding.Unicode.GetBytes(password)));
        }

        [Fact]
        public void PrimaryServerDown_SecondaryServerIsUsed()
        {
            var directory = NewDirectory();
            directory.ServerPort = "1";
            directory.SecondaryServerAddress = "127.0.0.1";
            directory.SecondaryServerPort = Port.ToString();
            SaveDirectory(directory);

            Assert.False(Ldap.TestLdapConnection(AdminPassword, directory));
            Assert.True(Ldap.TestSecondaryLdapConnection(AdminPassword, directory));
            Assert.True(Ldap.AuthenticateUser("ldap.bob", null, Encoding.Unicode.GetBytes("bob-pass")));
        }

        [Fact]
        public void WrongBindPassword_ConnectionTestFails()
        {
            Assert.False(Ldap.TestLdapConnection("not-the-password", NewDirectory()));
        }

        /// <summary>
        /// An LDAP user's login: the directory accepts the password, the session is made, and the product's licence (absent
        /// here) refuses it; a wrong password is refused before any session.
        /// </summary>
        [Fact]
        public void LdapLogin_ReachesTheLicenceCheck()
        {
            var directory = SaveDirectory();
            int role = NewRole("Radiologist");
            var groups = Ldap.GetGroupsDNForLdapDirectoryID(new LdapDirectory { ID = directory.ID });
            Ldap.SaveRoleToLdapMap(new RoleToLdapMapInfo { RoleID = role, ObjectGuid = groups.Find(g => g.GroupDN.StartsWith("cn=Radiologists")).ID, LdapDirectoryID = directory.ID });
            UserDataProvider.Current.CreateLdapUser(Ldap.GetUserByUserAccountName("ldap.bob"), true, false);
            var authentication = (IAuthentication)AuthenticationProvider.Current;

            Assert.Throws<InvalidUserOrPasswordException>(() => AuthenticationHelper.Authenticate(authentication, "ldap.bob", "wrong"));
            Assert.Equal(0, Scalar("SELECT count(*) FROM shared.active_sessions s JOIN shared.people_users u USING (user_id) WHERE u.user_name = 'ldap.bob'"));

            // The user lookup after the directory's answer (UserDataProvider.GetUsers) filters by the caller's medical groups, which
            // needs a session that a login does not have yet; the host's switch turns that filter off.
            UserDataProvider.PreventFilteringByCurrentUserMedicalGroups = true;
            try
            {
                var refused = Assert.Throws<AuthenticationException>(() => AuthenticationHelper.Authenticate(authentication, "ldap.bob", "bob-pass"));
                Assert.Equal("Unable to load license.", refused.InnerException.Message);
            }
            finally
            {
                UserDataProvider.PreventFilteringByCurrentUserMedicalGroups = false;
            }
        }
    }
}
