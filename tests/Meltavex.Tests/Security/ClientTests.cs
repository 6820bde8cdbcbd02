using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Meltavex.Common.Configuration;
using Meltavex.Json.LimitedUseParameters;
using Meltavex.Security;
using Meltavex.Security.Configuration;
using Meltavex.Security.Data.Internal;
using Meltavex.Security.Exceptions;
using Meltavex.Tests.Utilities;
using Meltavex.Utilities.Cryptography;
using Meltavex.Utilities.Extensions;
using Newtonsoft.Json;
using Xunit;

namespace Meltavex.Tests.Security
{
    /// <summary>Limited-use URL keys, client certificates, SSO intake, the client helpers and secure calls, against the hosted services.</summary>
    [Collection("Security")]
    public class ClientTests
    {
        readonly SecurityHostFixture _host;
        public ClientTests(SecurityHostFixture host) => _host = host;

        IAuthentication Auth => _host.Service<IAuthentication>(ServiceNames.AuthenticationService);

        // A URL key made by the provider; its token holds the limits given, and the hosted service reads the key's
        // security challenge from the token's parameters (an unknown key has none).
        [Fact]
        public void LimitedUseUrlKey_CarriesItsTokenAndChallenge()
        {
            var parameters = JsonConvert.SerializeObject(new LimitedUseParametersRoot
            {
                Security = new SecurityChallengeSecurityNode { Type = "Challenge", SecurityChallengeInfo = new SecurityChallengeSecurityNode.SecurityChallenge { ChallengeDescription = "Year of birth" } },
                NonSecurity = new NonSecurityNode { PatientID = "P1" },
            });
            string url = AuthenticationProvider.Current.GetLimitedUseTokenUrl(parameters, _host.Tag + "viewer", "https://portal.example:8443/view", maxUses: 2, requiredResponse: "1970");
            string key = new Uri(url).Query.Substring("?key=".Length);
            try
            {
                Assert.StartsWith("https://portal.example:8443/view?key=", url);
                Assert.True(key.Length >= 25);
                using (var db = new InternalSecurityContext())
                {
                    var token = db.LimitedUseTokenEntities.Single(t => t.Key == key);
                    Assert.Equal((_host.Tag + "viewer", 2, _host.ProductId), (token.AuditAs, token.MaximumUses, token.ProductId));
                    Assert.NotEqual("1970", token.RequiredResponse);
                }
                Assert.Equal("Year of birth", Auth.GetSecurityChallengeDescription(key));
                Assert.Null(Auth.GetSecurityChallengeDescription(key + "x"));
            }
            finally
            {
                SecurityHostFixture.Sql("DELETE FROM shared.limited_use_tokens WHERE key = @k", ("k", key));
            }
        }

        // A client certificate mapped to one user (not to a second), then a certificate login through the client helper:
        // the data layer finds the user and makes the session, and the licence check refuses the login.
        [Fact]
        public void ClientCertificate_MapsToOneUser_AndItsLoginMeetsTheLicenceCheck()
        {
            int id = _host.NewUser("cert");
            int other = _host.NewUser("cert2");
            var certificate = new X509Certificate2(TestCertificates.Create("O=Meltavex, CN=" + _host.Tag + "cert", new RSACryptoServiceProvider(1024)));
            AuthenticationCertificateProvider.AddCertificate(certificate, id);
            try
            {
                AuthenticationCertificateProvider.AddCertificate(certificate, id);
                Assert.Single(AuthenticationCertificateProvider.GetAuthenticationCertificates(), c => c.Thumbprint == certificate.Thumbprint && c.UserID == id);
                Assert.Throws<Exception>(() => AuthenticationCertificateProvider.AddCertificate(certificate, other));

                Assert.Throws<AuthenticationException>(() => AuthenticationHelper.BeginAuthenticateWithCertificate(Auth, certificate));
                using var db = new InternalSecurityContext();
                Assert.Single(db.ActiveSessions.Where(s => s.UserID == id).ToList());

                // Past the licence the server writes its AuthenticationResult with Serialize(): the client's end must read that form.
                var token = AuthenticationHelper.EndAuthenticateWithCertificate(Auth, Meltavex.Utilities.Extensions.SerializationExtensions.Serialize(new AuthenticationResult("written-key", null)));
                Assert.Equal("written-key", token.SecurityKey);
                AuthenticationHelper.ClearSecurityKey(_host.SystemId);
                AuthenticationHelper.CurrentUserToken = null;
            }
            finally
            {
                AuthenticationCertificateProvider.RemoveCertificate(certificate);
            }
            Assert.DoesNotContain(AuthenticationCertificateProvider.GetAuthenticationCertificates(), c => c.Thumbprint == certificate.Thumbprint);
        }

        // The SSO configurations arrive through the processors the host registered; the hosted settings service hands out
        // the client configuration, and the server configuration fills its issuers from the tenant.
        [Fact]
        public void SsoConfigurations_AreTakenIn()
        {
            IConfigurationProcessor client = SSOClientConfigurationProcessor.Current, server = SSOServerConfigurationProcessor.Current;
            try
            {
                client.Process(Xml(client.ConfigurationType, "<SSOClientConfig><IdentityProviderName>Entra</IdentityProviderName><TenantID>t1</TenantID><ClientID>c1</ClientID></SSOClientConfig>"));
                server.Process(Xml(server.ConfigurationType, "<SSOServerConfig><IdentityProviderName>Entra</IdentityProviderName><TenantID>t1</TenantID><ClientID>c1</ClientID></SSOServerConfig>"));

                Assert.Equal("c1", _host.Service<ISecuritySettings>(ServiceNames.SecuritySettingsService).GetSSOConfigurations().Single().ClientID);
                Assert.Contains("https://login.microsoftonline.com/t1/v2.0", SSOServerConfigurationProcessor.Current.Configuration.ValidIssuers);
                Assert.ThrowsAny<InvalidOperationException>(() => server.Process(Xml(server.ConfigurationType, "<Other/>")));
                Assert.Equal("t1", SSOServerConfigurationProcessor.Current.Configuration.TenantID);
            }
            finally
            {
                client.RevertToDefault();
                server.RevertToDefault();
            }
        }

        static Meltavex.Common.Configuration.Configuration Xml(string type, string xml) =>
            new Meltavex.Common.Configuration.Configuration(new ConfigurationDefinition(type, type, xml, null, null), new Dictionary<string, string>(), false);

        // The client helper's token over the hosted service, behind the licence check: activity, validity, a ticket;
        // after LogOut the token is no longer valid.
        [Fact]
        public void AuthenticationHelper_TokenLifecycle()
        {
            int id = _host.NewUser("tok");
            var key = _host.LogIn("tok");
            var token = new AuthenticationToken(Auth, _host.SystemId, key.ToString(), Auth.GetCurrentUser());
            AuthenticationHelper.ClearSecurityKey(_host.SystemId);

            Assert.True(AuthenticationHelper.ReportActivity(token) > DateTime.UtcNow);
            Assert.True(AuthenticationHelper.IsValid(token, true));
            Assert.Equal(key.ToString(), AuthenticationHelper.GetSecurityKey(_host.SystemId));
            Assert.NotEqual(Guid.Empty, AuthenticationHelper.GetAuthenticationTicket(token));
            AuthenticationHelper.LogOut(token);
            Assert.False(AuthenticationHelper.IsValid(token, true));
            using var db = new InternalSecurityContext();
            Assert.Empty(db.ActiveSessions.Where(s => s.SessionID == key.SessionID).ToList());
        }

        // A call through SecureProxy (signed with the caller's certificate, encrypted for the host's, answered the other
        // way round; host and caller are one user here, so one certificate serves both) answers as the plain calls do, call
        // after call.
        [Fact]
        public void SecureProxy_AnswersAsThePlainCall()
        {
            var plain = _host.Service<IProductData>(ServiceNames.ProductDataService);
            string product = plain.GetProduct(_host.ProductId).ProductName;
            int? expected = plain.GetProductID(product);
            WithUserCertificate(() =>
            {
                var secure = SecureRemotingHelper.GetRemoteObject<IProductData>(ServiceNames.ProductDataService.ToString(), "127.0.0.1", _host.Port, CryptoHelper.NamedFilters.GetCurrentUserCertificateFilter());
                Assert.Equal(expected, secure.GetProductID(product));
                Assert.Equal(product, secure.GetProduct(_host.ProductId).ProductName);
            });
            Assert.Equal(_host.ProductId, expected);
        }

        // The secure unwrapper refuses a request it has run before (same machine and message identifiers) and a request
        // changed on the way.
        [Fact]
        public void SecureRemotingService_RefusesARepeatAndATamperedRequest()
        {
            WithUserCertificate(() =>
            {
                var unwrapper = Meltavex.Remote.Client.RemotingHelper.GetRemoteObject<ISecureRemotingHelper>("SecureRemotingService", "127.0.0.1", _host.Port);
                var recipient = new EncryptionCertificateManager(CryptoHelper.NamedFilters.GetCurrentUserCertificateFilter());
                byte[] request = CryptoHelper.SignAndEncryptWithKey(new byte[] { 1, 2, 3 }, new SigningCertificateManager(), recipient).ToStream().StreamToBytes();
                var id = Guid.NewGuid();

                Assert.NotNull(unwrapper.Execute(request, "test", id));
                Assert.Throws<SecurityException>(() => unwrapper.Execute(request, "test", id));
                request[request.Length / 2] ^= 1;
                Assert.Contains("changed in transit", Assert.Throws<Exception>(() => unwrapper.Execute(request, "test", Guid.NewGuid())).Message);
            });
        }

        // The test run is root, which the DN helper names by the machine SID (as a service host sets it): the user's certificate
        // carries that name.
        static void WithUserCertificate(Action body)
        {
            string machineSid = CertificateDistinguishedNameHelper.MachineSID;
            CertificateDistinguishedNameHelper.MachineSID = "S-1-5-21-7-8-9";
            using var certificates = new TestCertificates();
            try
            {
                certificates.Add(CertificateDistinguishedNameHelper.GetMyClientCertificateSubjectName(), StoreName.My, StoreLocation.CurrentUser);
                body();
            }
            finally
            {
                CertificateDistinguishedNameHelper.MachineSID = machineSid;
            }
        }
    }
}
