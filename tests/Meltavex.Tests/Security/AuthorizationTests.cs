using System.Linq;
using System.Security;
using Meltavex.Security;
using Xunit;

namespace Meltavex.Tests.Security
{
    /// <summary>Authorization through the hosted AuthorizationService; role permission sets and revocations (loader seam).</summary>
    [Collection("Security")]
    public class AuthorizationTests
    {
        readonly SecurityHostFixture _host;
        public AuthorizationTests(SecurityHostFixture host) => _host = host;

        IAuthorization Service => _host.Service<IAuthorization>(ServiceNames.AuthorizationService);

        // The session's roles decide: the Admin set grants SaveUsers, the Clerk set does not; any-of passes on one match.
        [Fact]
        public void PermissionsFollowTheSessionsRoles()
        {
            _host.NewUser("adm", _host.AdminRole);
            _host.NewUser("clk", _host.ClerkRole);

            _host.LogIn("adm");
            Assert.True(Service.IsAuthorized());
            Assert.True(Service.IsPermissionAuthorized(nameof(Permission.SaveUsers)));
            Assert.Contains(nameof(Permission.EditSite), Service.GetPermissions().Permissions);
            Service.AuthorizeAnyPermissions(new[] { nameof(Permission.AccessNSSuites), nameof(Permission.SaveUsers) });

            _host.LogIn("clk");
            Assert.False(Service.IsPermissionAuthorized(nameof(Permission.SaveUsers)));
            Assert.ThrowsAny<SecurityException>(() => Service.AuthorizePermission(nameof(Permission.SaveUsers)));
            Assert.ThrowsAny<SecurityException>(() => Service.AuthorizeAnyPermissions(new[] { nameof(Permission.AccessNSSuites), nameof(Permission.SaveUsers) }));

            // By user ID, users with no session are judged by their own roles, not by a set cached for another.
            int admin = _host.NewUser("nsa", _host.AdminRole), clerk = _host.NewUser("nsc", _host.ClerkRole);
            Assert.True(Service.IsPermissionAuthorized(nameof(Permission.SaveUsers), admin));
            Assert.False(Service.IsPermissionAuthorized(nameof(Permission.SaveUsers), clerk));
        }

        // Emergency access: granted to a session holding EmergencyAccess (BreakTheGlass is then held), refused to one without.
        [Fact]
        public void EmergencyAccess_GrantsBreakTheGlass_OnlyWithThePermission()
        {
            _host.NewUser("ea", _host.AdminRole);
            _host.NewUser("eb", _host.ClerkRole);

            _host.LogIn("ea");
            Assert.False(Service.IsPermissionAuthorized(nameof(Permission.BreakTheGlass)));
            Service.RequestEmergencyAccess();
            Assert.True(Service.IsPermissionAuthorized(nameof(Permission.BreakTheGlass)));

            _host.LogIn("eb");
            Assert.ThrowsAny<SecurityException>(() => Service.RequestEmergencyAccess());
            Assert.False(Service.IsPermissionAuthorized(nameof(Permission.BreakTheGlass)));
        }

        // A revocation stored for a role takes the permission from the role's loaded set (new sessions see it);
        // revoking an empty list gives it back. The Clerk and Default sets stay empty.
        [Fact]
        public void RevokedPermission_IsRefused_UntilTheRevocationIsReplaced()
        {
            _host.NewUser("rv", _host.AdminRole);
            var roles = RolePermissionsProvider.Current;
            try
            {
                roles.RevokePermissions(_host.AdminRole, new[] { nameof(Permission.SaveUsers) });
                Assert.DoesNotContain(nameof(Permission.SaveUsers), roles.GetPermissions(_host.AdminRole).Permissions);
                Assert.Contains(nameof(Permission.SaveUsers), roles.GetAvailablePermissions(_host.AdminRole).Permissions);
                _host.LogIn("rv");
                Assert.False(Service.IsPermissionAuthorized(nameof(Permission.SaveUsers)));
                Assert.True(Service.IsPermissionAuthorized(nameof(Permission.EditSite)));
            }
            finally
            {
                roles.RevokePermissions(_host.AdminRole, new string[0]);
            }
            Assert.Contains(nameof(Permission.SaveUsers), roles.GetPermissions(_host.AdminRole).Permissions);
            Assert.Empty(roles.GetPermissions(_host.ClerkRole).Permissions);
            Assert.Empty(roles.GetDefaultPermissions().Permissions);
        }

        // Error path: a call without a session key is refused before any work.
        [Fact]
        public void CallWithoutAKey_IsRefused()
        {
            AuthenticationHelper.ClearSecurityKey(_host.SystemId);
            Assert.ThrowsAny<SecurityException>(() => Service.GetPermissions());
        }
    }
}
