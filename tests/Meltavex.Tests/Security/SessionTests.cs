using System;
using System.Linq;
using Meltavex.Security;
using Meltavex.Security.Data.Internal;
using Meltavex.Security.Exceptions;
using Xunit;

namespace Meltavex.Tests.Security
{
    /// <summary>Login through the hosted AuthenticationService with the client helper; sessions through the same service.</summary>
    [Collection("Security")]
    public class SessionTests
    {
        readonly SecurityHostFixture _host;
        public SessionTests(SecurityHostFixture host) => _host = host;

        // The code's client helper logs in over the hosted service; the password is right, so the session row is made, and
        // then the licence check refuses the non-system login (no licence file here): AuthenticationException, no token.
        [Fact]
        public void PasswordLogin_IsRefusedForWantOfALicence()
        {
            int id = _host.NewUser("lic");
            var auth = _host.Service<IAuthentication>(ServiceNames.AuthenticationService);

            Assert.Throws<AuthenticationException>(() => AuthenticationHelper.Authenticate(auth, _host.Tag + "lic", "Pa55word!"));
            Assert.Null(AuthenticationHelper.CurrentUserToken);
            using var db = new InternalSecurityContext();
            Assert.Single(db.ActiveSessions.Where(s => s.UserID == id).ToList());
        }

        // A session's key, attached by the client helper, is carried to the service: current user, activity, ticket, log out.
        [Fact]
        public void SessionKey_ReachesTheService_UntilLogOut()
        {
            int id = _host.NewUser("s3");
            var key = _host.LogIn("s3");
            var auth = _host.Service<IAuthentication>(ServiceNames.AuthenticationService);

            Assert.Equal(id, auth.GetCurrentUser().UserID);
            Assert.True(auth.ReportActivity() > DateTime.UtcNow.AddMinutes(1));
            Assert.NotEqual(Guid.Empty, auth.GetAuthenticationTicket());
            auth.LogOut();
            using var db = new InternalSecurityContext();
            Assert.Empty(db.ActiveSessions.Where(s => s.SessionID == key.SessionID).ToList());
            Assert.ThrowsAny<System.Security.SecurityException>(() => auth.GetCurrentUser());
        }

        // Logging one session out through the client helper ends it and puts back the key of the session attached before.
        [Fact]
        public void LogOut_PutsBackTheKeyAttachedBefore()
        {
            _host.NewUser("lo1");
            _host.NewUser("lo2");
            var leaving = _host.LogIn("lo2");
            var staying = _host.LogIn("lo1");
            var auth = _host.Service<IAuthentication>(ServiceNames.AuthenticationService);

            AuthenticationHelper.LogOut(new AuthenticationToken(auth, leaving.ToString()));
            Assert.Equal(staying.ToString(), Meltavex.Remote.Client.RemotingHelper.GetContextData(AuthenticationHelper.GetSystemCallContextName(_host.SystemId)));
            Assert.Equal(_host.Tag + "lo1", auth.GetCurrentUser().UserName);
            using var db = new InternalSecurityContext();
            Assert.Empty(db.ActiveSessions.Where(s => s.SessionID == leaving.SessionID).ToList());
        }

        // Error paths, each refused before the licence check and with no session: wrong password, locked account, user
        // not in the product; a password that must be changed first is refused and the session the data layer made is ended.
        [Theory]
        [InlineData("wrong", typeof(InvalidUserOrPasswordException))]
        [InlineData("locked", typeof(UserAccountIsLockedException))]
        [InlineData("product", typeof(UserNotAuthorizedForProductException))]
        [InlineData("change", typeof(PasswordHasExpiredException))]
        public void PasswordLogin_Refusals(string kind, Type refusal)
        {
            int id = _host.NewUser(kind);
            using var db = new InternalSecurityContext();
            if (kind == "locked") db.UsersLockByIDAsync(id).Wait();
            if (kind == "product") db.ProductsRemoveUserAsync(id, _host.ProductId).Wait();
            if (kind == "change") db.UsersSetRequirePasswordChangeByIDAsync(id, true).Wait();
            var auth = _host.Service<IAuthentication>(ServiceNames.AuthenticationService);

            var error = Assert.ThrowsAny<Exception>(() => AuthenticationHelper.Authenticate(auth, _host.Tag + kind, kind == "wrong" ? "Wrong" : "Pa55word!"));
            // Types without a message constructor (locked, expired password) reach the client as the FaultException naming them.
            Assert.StartsWith(refusal.FullName + ",", (error as System.ServiceModel.FaultException)?.Code.Namespace ?? error.GetType().AssemblyQualifiedName);
            Assert.Equal(0, db.ActiveSessions.Count(s => s.UserID == id));
        }

        // Error path: a session past its expiration is refused activity, and authorization reports it as not authorized.
        // Session maintenance (the host's thread every 30 s, and any other process on the database) deletes expired sessions, which
        // would turn the refusal into "not found": the session is held FOR KEY SHARE (blocks its DELETE, not the UPDATE expiring it).
        [Fact]
        public void ExpiredSession_IsRefused()
        {
            _host.NewUser("exp");
            var key = _host.LogIn("exp");
            using var hold = new Npgsql.NpgsqlConnection(Meltavex.Data.DbHelper.DefaultConnectionStringSource.GetConnectionString(false));
            hold.Open();
            using var tx = hold.BeginTransaction();
            Assert.Equal(1, new Npgsql.NpgsqlCommand("SELECT 1 FROM shared.active_sessions WHERE session_id = @s FOR KEY SHARE", hold, tx) { Parameters = { new Npgsql.NpgsqlParameter("s", key.SessionID) } }.ExecuteScalar());
            using (var db = new InternalSecurityContext())
                Assert.Equal(1, db.ActiveSessionsReportActivityAsync(key.SessionID, DateTime.UtcNow.AddMinutes(-1)).Result);

            Assert.Throws<UserCredentialsHaveExpiredException>(() => _host.Service<IAuthentication>(ServiceNames.AuthenticationService).ReportActivity());
            Assert.False(_host.Service<IAuthorization>(ServiceNames.AuthorizationService).IsAuthorized());
        }
    }
}
