using System;
using System.Linq;
using Meltavex.Security;
using Meltavex.Security.Data.Internal;
using Npgsql;
using Xunit;

namespace Meltavex.Tests.SecurityData
{
    /// <summary>Insert-or-update and delete of users, roles, medical groups, facilities and profiles.</summary>
    public class ManagementTests : SecurityDataTest
    {
        [Fact]
        public void User_IsInsertedUpdatedFoundAndSoftDeleted()
        {
            using var db = new InternalSecurityContext();
            int id = db.UsersInsertOrUpdateAsync(0, Tag + "u", false, "Ann", "Smith", null, null, "HOSP", false, null, false).Result;
            Assert.Equal(id, db.UsersInsertOrUpdateAsync(id, Tag + "u", false, "Anna", "Smith", null, null, "HOSP", false, null, false, "aad", "oid-1").Result);
            var user = db.Users.Single(u => u.UserID == id);
            Assert.Equal(("Anna", "aad", "oid-1"), (user.FirstName, user.AccountType, user.OID));
            Assert.Contains(id, db.UserFindByNameAsync("ANNA", "smith", true).Result);
            Assert.Contains(id, db.UserFindByUserNameAsync(Tag + "u", "hosp", null).Result);
            db.UserAliasesInsertOrUpdateAsync(id, "A.Smith").Wait();
            Assert.Equal(id, db.UserAliases.Single(a => a.Alias == "A.Smith" && a.UserID == id).UserID);

            Assert.Equal(1, db.UsersDeleteAsync(id).Result);
            Assert.Empty(db.Users.Where(u => u.UserID == id).ToList());
            Assert.Empty(db.UsersSelectForAuthenticationAsync(Tag + "u").Result);
        }

        [Fact]
        public void Role_HoldsItsUsers_WhoseSessionsCarryIt_AndItsRevocationsGoTogether()
        {
            int user = NewUser("r");
            using var db = new InternalSecurityContext();
            int role = db.RolesInsertOrUpdateAsync(0, ProductId, "Reader", null).Result;
            Assert.Equal(role, db.RolesInsertOrUpdateAsync(role, ProductId, "Readers", "can read").Result);
            db.RolesAddUserAsync(user, role).Wait();
            db.RoleOptionsUpdateSessionTimeoutAsync(role, 15).Wait();
            db.RevokedPermissionsInsertAsync(role, "Delete").Wait();
            db.RevokedPermissionsInsertAsync(role, "Export").Wait();

            var session = LogIn(Tag + "r", "Pa55word!");
            var held = db.ActiveSessionRoles.Single(r => r.SessionID == session.SessionID);
            Assert.Equal((role, "Readers", Tag), (held.RoleID, held.RoleName, held.ProductName));
            Assert.Equal(15, db.RoleOptions.Single(o => o.RoleID == role).SessionTimeout);
            Assert.Single(db.RoleOptions.Where(o => o.RoleID == 0).ToList());
            Assert.Equal(2, db.RevokedPermissionsDeleteAsync(role).Result);
            Assert.Empty(db.RevokedPermissions.Where(p => p.RoleID == role).ToList());
            Assert.Equal(1, db.RolesRemoveUserAsync(user, role).Result);
            Assert.Empty(db.UsersInRoles.Where(r => r.RoleID == role).ToList());
        }

        [Fact]
        public void MedicalGroup_RestrictsItsMembersToItsFacilitiesPatientGroupsAndPeers()
        {
            int a = NewUser("ma"), b = NewUser("mb");
            using var db = new InternalSecurityContext();
            int group = (int)db.MedicalGroupsInsertOrUpdate2Async(0, Tag + "mg", null, null).Result;
            int facility = NewFacility(db, "f");
            int patients = db.PatientGroupsInsertOrUpdateAsync(0, Tag + "pg", null).Result;
            db.MedicalGroupsAddFacilityAsync(facility, group).Wait();
            db.MedicalGroupsAddPatientGroupAsync(patients, group).Wait();
            db.MedicalGroupsAddUserAsync(a, group).Wait();
            db.MedicalGroupsAddUserAsync(b, group).Wait();

            var r = db.GetMedicalGroupRestrictionsAsync(a, true).Result;
            Assert.True(r.RestrictFacilities && r.RestrictPatientGroups && r.RestrictPeers);
            Assert.Equal(new[] { facility }, r.Facilities);
            Assert.Equal(new[] { Tag + "pg" }, r.PatientGroups);
            Assert.Equal(new[] { a, b }, r.Peers.OrderBy(p => p));

            Assert.Equal(1, db.MedicalGroupsDeleteAsync(group).Result);
            r = db.GetMedicalGroupRestrictionsAsync(a, true).Result;
            Assert.False(r.RestrictFacilities || r.RestrictPatientGroups);
            Assert.Empty(r.Peers);
        }

        [Fact]
        public void Facility_InUse_CannotBeDeleted()
        {
            int user = NewUser("f");
            using var db = new InternalSecurityContext();
            int facility = NewFacility(db, "f");
            Assert.Equal(facility, db.FacilitiesInsertOrUpdateAsync(facility, Tag + "f2", "renamed", null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Result);
            db.FacilityAliasesInsertOrUpdateAsync(facility, "F-2").Wait();
            db.FacilitiesSetDefaultAsync(facility).Wait();
            Assert.True(db.Facilities.Single(f => f.FacilityID == facility).IsDefault);
            Assert.Equal(Tag + "f2", db.FacilityAliases.Single(f => f.Alias == "F-2" && f.FacilityID == facility).Name);

            db.UserFacilities.Add(new UserFacilityEntity { UserID = user, FacilityID = facility });
            db.SaveChanges();
            Assert.True(db.FacilityIsBeingUsedAsync(facility).Result);
            var e = Assert.ThrowsAny<Exception>(() => db.FacilitiesDeleteAsync(facility).GetAwaiter().GetResult());
            Assert.Equal("23503", Assert.IsType<PostgresException>(e).SqlState);

            db.UserFacilities.Remove(db.UserFacilities.Single(f => f.FacilityID == facility));
            db.SaveChanges();
            Assert.False(db.FacilityIsBeingUsedAsync(facility).Result);
            Assert.Equal(1, db.FacilitiesDeleteAsync(facility).Result);
        }

        [Fact]
        public void Profile_FallsBackToTheProductDefault_UntilTheUserHasAValue()
        {
            int user = NewUser("p");
            using var db = new InternalSecurityContext();
            db.ProfileDefaultsInsertOrUpdateAsync(ProductId, "Layout", null, "grid", null, null).Wait();

            var value = db.ProfileSelectByNameAsync(user, ProductId, "Layout", true, null).Result.Single();
            Assert.Equal((user, "grid"), (value.UserID, value.PropertyValuesString));
            Assert.Empty(db.ProfileSelectByNameAsync(user, ProductId, "Layout", false, null).Result);

            db.ProfileInsertOrUpdateAsync(user, ProductId, "Layout", "list", null, DateTime.UtcNow).Wait();
            db.ProfileInsertOrUpdateAsync(user, ProductId, "Layout", "tiles", null, DateTime.UtcNow).Wait();
            Assert.Equal("tiles", db.ProfileSelectByNameAsync(user, ProductId, "Layout", true, null).Result.Single().PropertyValuesString);

            Assert.Equal(1, db.ProfileDeleteAsync(user, ProductId, "Layout").Result);
            Assert.Equal("grid", db.ProfileSelectByNameAsync(user, ProductId, "Layout", true, null).Result.Single().PropertyValuesString);
        }

        private int NewFacility(InternalSecurityContext db, string suffix) =>
            db.FacilitiesInsertOrUpdateAsync(0, Tag + suffix, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null).Result;
    }
}
