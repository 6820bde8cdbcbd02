using System;
using System.Linq;
using Meltavex.Security;
using Meltavex.Security.Data.Internal;
using Xunit;

namespace Meltavex.Tests.SecurityData
{
    /// <summary>Logins (behind the licence check) and sessions: the steps AuthenticationProvider takes before CompleteAuthenticationAsync.</summary>
    public class AuthenticationTests : SecurityDataTest
    {
        /// <summary>UserDataProvider.UpdatePassword encodes with the site's storage format (0 plain, 1 hash, 2 encrypted with a salt).</summary>
        [Theory, InlineData(0), InlineData(1), InlineData(2)]
        public void PasswordLogin_MatchesThePasswordUpdatePasswordStored_AndCountsFailures(int format)
        {
            int id = NewUser("a");
            WithSecuritySettings(() =>
            {
                ((IUserData)UserDataProvider.Current).UpdatePassword(id, "N3w pass");

                Assert.Null(LogIn(Tag + "a", "Pa55word!"));
                Assert.Null(LogIn(Tag + "a", "n3w pass"));
                using (var db = new InternalSecurityContext())
                    Assert.Equal(2, db.UsersSelectForAuthenticationAsync(Tag + "a").Result.Single().FailedPasswordAttemptCount);

                var session = LogIn(Tag + "a", "N3w pass");
                Assert.Equal((id, ProductId), (session.UserID, session.ProductID));
                using (var db = new InternalSecurityContext())
                {
                    Assert.Equal(0, db.UsersSelectForAuthenticationAsync(Tag + "a").Result.Single().FailedPasswordAttemptCount);
                    Assert.Single(db.ActiveSessions.Where(s => s.SessionID == session.SessionID && s.UserID == id).ToList());
                }
            }, ("CurrentPasswordStorageFormat", format.ToString()), ("EncryptionKey", "site-key"), ("PasswordLengthMin", "4"),
                ("PasswordLengthMax", "32"), ("PasswordStrengthRegularExpression", "."));
        }

        [Fact]
        public void LockedOrUnauthorizedUser_GetsNoSession_EvenWithTheRightPassword()
        {
            int id = NewUser("l");
            using var db = new InternalSecurityContext();

            db.UsersLockByIDAsync(id).Wait();
            Assert.Null(LogIn(Tag + "l", "Pa55word!"));
            Assert.True(db.Users.Single(u => u.UserID == id).AccountIsLocked);
            db.UsersUnlockByIDAsync(id).Wait();
            Assert.NotNull(LogIn(Tag + "l", "Pa55word!"));

            db.ProductsRemoveUserAsync(id, ProductId).Wait();
            Assert.Null(LogIn(Tag + "l", "Pa55word!"));
            Assert.False(db.MembershipIsUserAuthorizedAsync(id, Tag).Result);
            Assert.Null(db.MembershipIsUserAuthorizedAsync(id, Tag + "none").Result);
        }

        [Fact]
        public void Ticket_OpensOneFollowOnSession_ThenIsSpent()
        {
            NewUser("t");
            var first = LogIn(Tag + "t", "Pa55word!");
            using var db = new InternalSecurityContext();

            Guid ticket = db.ActiveSessionCreateTicketAsync(first.SessionID).Result;
            var next = db.UsersAuthenticateTicketAsync(ticket, ProductId, "127.0.0.1", DateTime.UtcNow.AddMinutes(2)).Result.Single();
            Assert.Equal(first.UserID, next.UserID);
            Assert.NotEqual(first.SessionID, next.SessionID);
            Assert.Equal(first.SessionID, db.ActiveSessions.Single(s => s.SessionID == next.SessionID).RootSessionID);
            Assert.Empty(db.UsersAuthenticateTicketAsync(ticket, ProductId, "127.0.0.1", DateTime.UtcNow.AddMinutes(2)).Result);

            Assert.Equal(2, db.ActiveSessionsLogoutAsync(first.SessionID).Result);
            Assert.Empty(db.ActiveSessions.Where(s => s.UserID == first.UserID).ToList());
        }

        [Fact]
        public void ExpiredSession_GetsNoTicket_AndMaintenanceRemovesIt()
        {
            NewUser("e");
            var session = LogIn(Tag + "e", "Pa55word!");
            using var db = new InternalSecurityContext();

            Assert.Equal(1, db.ActiveSessionsReportActivityAsync(session.SessionID, DateTime.UtcNow.AddMinutes(-1)).Result);
            Assert.Equal(Guid.Empty, db.ActiveSessionCreateTicketAsync(session.SessionID).Result);
            Assert.True(db.ActiveSessionsPerformMaintenanceAsync().Result >= 1);
            Assert.Empty(db.ActiveSessions.Where(s => s.SessionID == session.SessionID).ToList());
        }
    }
}
