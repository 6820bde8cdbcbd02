using System;
using System.Linq;
using System.Security;
using Meltavex.Security;
using Meltavex.Security.Exceptions;
using Xunit;

namespace Meltavex.Tests.Security
{
    /// <summary>Users, roles, groups, facilities and the other managed data through the hosted data services, each call carrying the session key of an Admin or a Clerk.</summary>
    [Collection("Security")]
    public class ManagementTests
    {
        readonly SecurityHostFixture _host;
        public ManagementTests(SecurityHostFixture host) => _host = host;

        T Service<T>(ServiceNames name) where T : class => _host.Service<T>(name);

        // Users created, read, saved, locked; a new user's password changed under the site's seeded rules; a Clerk may
        // read but not save.
        [Fact]
        public void Users_CreatedReadSavedAndLocked_SavingNeedsSaveUsers()
        {
            _host.NewUser("ua", _host.AdminRole);
            int id = _host.NewUser("ub", _host.ClerkRole);
            var users = Service<IUserData>(ServiceNames.UserDataService);

            _host.LogIn("ua");
            var user = users.GetUser(id);
            Assert.Equal(_host.Tag + "ub", user.UserName);
            user.FirstName = "Changed";
            users.SaveUser(user);
            Assert.Equal("Changed", users.GetUser(id).FirstName);
            Assert.Equal(new[] { _host.Tag + "Clerk" }, users.GetRoles(id).Select(r => r.RoleName).ToArray());
            var created = users.CreateUser(_host.Tag + "uc", "New", "User", null, null, null, null, false);
            Assert.Equal("New", users.GetUser(created.UserID).FirstName);
            Assert.Throws<InvalidPasswordException>(() => users.UpdatePassword(created.UserID, "nodigits"));
            users.UpdatePassword(created.UserID, "f1rstpassword");
            users.UpdatePassword(created.UserID, "f1rstpassword", "s3condpassword");
            Assert.Throws<InvalidPasswordException>(() => users.UpdatePassword(created.UserID, "f1rstpassword", "th1rdpassword"));

            _host.LogIn("ub");
            Assert.Equal(id, users.GetUser(id).UserID);
            Assert.ThrowsAny<SecurityException>(() => users.SaveUser(user));

            _host.LogIn("ua");
            users.LockUser(id, true);
            Assert.True(users.IsUserLocked(id));
        }

        // The product's roles and a role's session timeout (role options).
        [Fact]
        public void Roles_AreListed_AndTheirSessionTimeoutSet()
        {
            _host.NewUser("ra", _host.AdminRole);
            var roles = Service<IRoleData>(ServiceNames.RoleDataService);

            _host.LogIn("ra");
            Assert.Contains(_host.Tag + "Clerk", roles.GetRoles().Select(r => r.RoleName));
            Assert.Equal(_host.ClerkRole, roles.GetRoleID(_host.Tag + "Clerk"));
            roles.SetSessionTimeout(_host.ClerkRole, 17);
            Assert.Equal(17, roles.GetSessionTimeout(_host.ClerkRole));
        }

        // The product the services serve and its active server.
        [Fact]
        public void Product_AndActiveServer()
        {
            _host.NewUser("pa", _host.AdminRole);
            var products = Service<IProductData>(ServiceNames.ProductDataService);
            _host.LogIn("pa");
            string before = products.GetActiveServer();
            try
            {
                Assert.Equal(ProductDataProvider.ProductName, products.GetProduct(_host.ProductId).ProductName);
                products.SetActiveServer(_host.Tag);
                Assert.Equal(_host.Tag, products.GetActiveServer());
                Assert.False(products.IsActiveServer());
                products.SetActiveServer(Environment.MachineName);
                Assert.Equal(Environment.MachineName, products.GetActiveServer());
                Assert.True(products.IsActiveServer());
            }
            finally
            {
                products.SetActiveServer(before);
            }
        }

        // A medical group with a member and a patient group; editing groups needs EditMedicalGroups / EditSite.
        [Fact]
        public void MedicalAndPatientGroups()
        {
            int id = _host.NewUser("ma", _host.AdminRole);
            _host.NewUser("mb", _host.ClerkRole);
            var groups = Service<IMedicalGroupData>(ServiceNames.MedicalGroupDataService);
            var patients = Service<IPatientGroupData>(ServiceNames.PatientGroupDataService);

            _host.LogIn("ma");
            var group = groups.CreateMedicalGroup(new MedicalGroup { MedicalGroupName = _host.Tag + "mg", Description = "d" });
            groups.AddUserToMedicalGroup(group.MedicalGroupID, id);
            Assert.Equal(new[] { id }, groups.GetUsers(group.MedicalGroupID).Select(u => u.UserID).ToArray());
            var pg = patients.CreatePatientGroup(_host.Tag + "pg", "first");
            patients.UpdatePatientGroupDescription(pg.PatientGroupID, "second");
            Assert.Equal("second", patients.GetPatientGroupByName(_host.Tag + "pg").Description);
            groups.AddPatientGroupToMedicalGroup(group.MedicalGroupID, pg.PatientGroupID);
            Assert.Equal(new[] { pg.PatientGroupID }, groups.GetPatientGroups(group.MedicalGroupID).Select(p => p.PatientGroupID).ToArray());
            // The site's first default patient group (none before it).
            var earlier = SecurityHostFixture.Sql("SELECT patient_group_id FROM shared.patient_groups WHERE is_default");
            SecurityHostFixture.Sql("UPDATE shared.patient_groups SET is_default = false");
            try
            {
                patients.SetDefaultPatientGroup(pg.PatientGroupID);
                Assert.Equal(pg.PatientGroupID, patients.GetDefaultPatientGroup().PatientGroupID);
            }
            finally
            {
                SecurityHostFixture.Sql("UPDATE shared.patient_groups SET is_default = patient_group_id IS NOT DISTINCT FROM @e::integer", ("e", earlier ?? DBNull.Value));
            }

            _host.LogIn("mb");
            Assert.ThrowsAny<SecurityException>(() => groups.CreateMedicalGroup(new MedicalGroup { MedicalGroupName = _host.Tag + "mg2" }));
            Assert.ThrowsAny<SecurityException>(() => patients.CreatePatientGroup(_host.Tag + "pg2", null));
        }

        // A facility found by its alias and given to a user; a department of a medical group, listed by a null filter
        // (all); an unknown name has no id and a second department of one name in the group is refused.
        [Fact]
        public void FacilitiesAndDepartments()
        {
            int id = _host.NewUser("fa", _host.AdminRole);
            var facilities = Service<IFacilityData>(ServiceNames.FacilityDataService);
            var departments = Service<IDepartmentDataInternal>(ServiceNames.DepartmentDataService);
            var groups = Service<IMedicalGroupData>(ServiceNames.MedicalGroupDataService);

            _host.LogIn("fa");
            var facility = facilities.SaveFacility(new Facility { Name = _host.Tag + "fac", Description = "f" });
            facilities.SaveFacilityAlias(facility.FacilityID, _host.Tag + "alias");
            Assert.Equal(facility.FacilityID, facilities.FindFacility(_host.Tag + "alias", null).Single().FacilityID);
            facilities.SetUserFacilities(id, new[] { facility.FacilityID });
            Assert.Equal(facility.FacilityID, facilities.GetUserFacilities(id).Single().FacilityID);

            var group = groups.CreateMedicalGroup(new MedicalGroup { MedicalGroupName = _host.Tag + "dg" });
            int dept = departments.CreateDepartment(new Department { DepartmentName = _host.Tag + "dep", MedicalGroupID = group.MedicalGroupID, Enabled = true });
            Assert.Equal(dept, departments.GetDepartmentID(_host.Tag + "dep", group.MedicalGroupID));
            Assert.Equal(group.MedicalGroupID, departments.GetDepartment(dept).MedicalGroupID);
            Assert.Contains(departments.GetDepartments(null), d => d.DepartmentID == dept);
            Assert.Null(departments.GetDepartmentID(_host.Tag + "nodep", group.MedicalGroupID));
            Assert.ThrowsAny<Exception>(() => departments.CreateDepartment(new Department { DepartmentName = _host.Tag + "dep", MedicalGroupID = group.MedicalGroupID }));
        }

        // The names the code reads with Single: a second live user of a name (an OIDC login with a new oid; a soft-deleted user
        // frees its name), a second patient group of a name, and an alias another facility holds are refused.
        [Fact]
        public void DuplicateNames_AreRefused()
        {
            int id = _host.NewUser("du", _host.AdminRole);
            IUserDataInternal users = UserDataProvider.Current;
            var patients = Service<IPatientGroupData>(ServiceNames.PatientGroupDataService);
            var facilities = Service<IFacilityData>(ServiceNames.FacilityDataService);
            _host.LogIn("du");

            Assert.ThrowsAny<Exception>(() => users.CreateVerifiedUserAsync(_host.Tag + "du", "F", "L", Guid.NewGuid().ToString()).GetAwaiter().GetResult());
            SecurityHostFixture.Sql("UPDATE shared.people_users SET is_deleted = true WHERE user_id = @u", ("u", id));
            Assert.NotEqual(id, users.CreateVerifiedUserAsync(_host.Tag + "du", "F", "L", Guid.NewGuid().ToString()).GetAwaiter().GetResult().UserID);

            _host.NewUser("dv", _host.AdminRole);
            _host.LogIn("dv");
            patients.CreatePatientGroup(_host.Tag + "dpg", null);
            Assert.ThrowsAny<Exception>(() => patients.CreatePatientGroup(_host.Tag + "dpg", null));
            var first = facilities.SaveFacility(new Facility { Name = _host.Tag + "df1" });
            var second = facilities.SaveFacility(new Facility { Name = _host.Tag + "df2" });
            facilities.SaveFacilityAlias(first.FacilityID, _host.Tag + "dal");
            Assert.ThrowsAny<Exception>(() => facilities.SaveFacilityAlias(second.FacilityID, _host.Tag + "dal"));
            Assert.Equal(first.FacilityID, facilities.FindFacility(_host.Tag + "dal", null).Single().FacilityID);
        }

        // The site's security settings as the service reads them; auto-login changed by a session with ManageUsers only.
        [Fact]
        public void SecuritySettings()
        {
            _host.NewUser("sa", _host.AdminRole);
            _host.NewUser("sb", _host.ClerkRole);
            var settings = Service<ISecuritySettings>(ServiceNames.SecuritySettingsService);

            Assert.Equal(_host.SystemId, settings.GetAuthenticatingSystemID());
            _host.WithSettings(() => Assert.Equal((4, 32), (settings.GetMinimumPasswordLength(), settings.GetMaximumPasswordLength())),
                ("PasswordLengthMin", "4"), ("PasswordLengthMax", "32"));
            _host.LogIn("sa");
            var before = settings.GetAutoLoginState();
            var other = before == AutoLoginStates.Enabled ? AutoLoginStates.Disabled : AutoLoginStates.Enabled;
            try
            {
                settings.SetAutoLoginState(other);
                Assert.Equal(other, settings.GetAutoLoginState());
                _host.LogIn("sb");
                Assert.ThrowsAny<SecurityException>(() => settings.SetAutoLoginState(before));
            }
            finally
            {
                _host.LogIn("sa");
                settings.SetAutoLoginState(before);
            }
        }

        // Password rules (site settings) as the hosted service applies them before any change: too short, too long, too weak.
        [Theory]
        [InlineData("ab1", "minimum")]
        [InlineData("abcdefghijk1", "maximum")]
        [InlineData("abcdef", "one digit")]
        public void PasswordRules_RefuseWhatTheSiteSettingsForbid(string password, string reason)
        {
            int id = _host.NewUser("pw" + password.Length);
            var users = Service<IUserData>(ServiceNames.UserDataService);
            _host.WithSettings(() =>
            {
                var error = Assert.Throws<InvalidPasswordException>(() => users.ValidatePassword(id, password));
                Assert.Contains(reason, error.Message);
                users.ValidatePassword(id, "abcdef1");
            }, ("PasswordLengthMin", "6"), ("PasswordLengthMax", "10"), ("PasswordStrengthRegularExpression", "\\d"), ("PasswordRequirementsText", "one digit"));
        }
    }
}
