using System;
using System.Linq;
using Meltavex.Security;
using Meltavex.Security.Data.Internal;
using Meltavex.Security.Implementation;
using Meltavex.Security.Server.InternalInterfaces;
using Meltavex.Utilities;
using Xunit;

namespace Meltavex.Tests.SecurityData
{
    /// <summary>Limited-use tokens: saved by LimitedUseTokensDataProvider, used as AuthenticationProvider.AuthenticateForLimitedUseAsync does.</summary>
    public class LimitedUseTokenTests : SecurityDataTest
    {
        private string Save(int? maxUses = null, string response = null, int? lockout = null, DateTime? expires = null, bool caseInsensitive = false)
        {
            var lut = new LimitedUseToken { Key = Tag + Guid.NewGuid().ToString("N"), Parameters = "{\"study\":1}", AuditAs = "Viewer", ProductId = ProductId,
                MaximumUses = maxUses, RequiredResponse = response, ResponseCaseInsensitive = caseInsensitive, LockoutAttemptThreshold = lockout,
                ExpirationUtc = expires ?? DateTime.UtcNow.AddMinutes(5) };
            LimitedUseTokensDataProvider.Current.SaveLimitedUseToken(lut);
            return lut.Key;
        }

        private UserSessionData Use(string key, string response = null)
        {
            // EF Core async (the provider's token lookup) runs on Mono through stubs/System.Threading.Tasks.Extensions.
            if (response != null)
                response = ((IReadLimitedUseTokensDetails)LimitedUseTokensDataProvider.Current).SecurityChallengeCaseInsensitiveAsync(key).Result
                    ? Convert.ToBase64String(Encryption.GetHash(response.ToLowerInvariant())) : Convert.ToBase64String(Encryption.GetHash(response));
            using var db = new InternalSecurityContext();
            return db.UsersAuthenticateLimitedUseTokenAsync(Guid.Empty, key, ProductId, "127.0.0.1", DateTime.UtcNow.AddMinutes(2), response)
                .Result.SingleOrDefault();
        }

        [Fact]
        public void Token_OpensAScopedSession_UntilItsUsesRunOut()
        {
            string key = Save(maxUses: 1);
            var session = Use(key);
            using var db = new InternalSecurityContext();
            var token = db.LimitedUseTokenEntities.Single(t => t.Key == key);

            Assert.True(session.IsLimitedUse);
            Assert.Equal(token.Parameters, session.SessionScope);
            Assert.Equal(token.Id, session.LimitedUseID);
            Assert.Equal(1, token.TotalUses);
            Assert.Null(Use(key));
        }

        [Fact]
        public void Challenge_CountsWrongResponses_AndLocksTheTokenAtItsThreshold()
        {
            string key = Save(response: "Blue", lockout: 2);

            Assert.Null(Use(key, "Red"));
            Assert.NotNull(Use(key, "Blue"));
            Assert.Null(Use(key, "Red"));
            Assert.Null(Use(key, "blue"));
            Assert.Null(Use(key, "Blue"));
            using var db = new InternalSecurityContext();
            Assert.NotNull(db.LimitedUseTokenEntities.Single(t => t.Key == key).LockoutUtc);
        }

        [Fact]
        public void CaseInsensitiveChallenge_AcceptsTheResponseInAnyCase()
        {
            Assert.NotNull(Use(Save(response: "Blue Sky", caseInsensitive: true), "bLUE sKY"));
        }

        [Fact]
        public void ExpiredToken_IsRefused_AndDeletedByTheCleanUp()
        {
            string key = Save(expires: DateTime.UtcNow.AddMinutes(-1));

            Assert.Null(Use(key));
            using var db = new InternalSecurityContext();
            Assert.True(db.LimitedUseTokensDeleteExpiredAsync().Result >= 1);
            Assert.Empty(db.LimitedUseTokenEntities.Where(t => t.Key == key).ToList());
        }
    }
}
