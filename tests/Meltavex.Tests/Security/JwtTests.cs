using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Meltavex.Common.Configuration;
using Meltavex.Security;
using Meltavex.Security.Configuration;
using Meltavex.Security.Exceptions;
using Meltavex.Tests.Utilities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace Meltavex.Tests.Security
{
    /// <summary>
    /// JWT validation: the SSO server configuration (taken in by its processor) names local OpenID metadata, served over
    /// HTTPS on 127.0.0.1 with a self-signed certificate this test alone trusts; the hosted AuthenticationService validates tokens with it.
    /// </summary>
    [Collection("Security")]
    public class JwtTests
    {
        readonly SecurityHostFixture _host;
        public JwtTests(SecurityHostFixture host) => _host = host;

        [Fact]
        public void AccessToken_IsCheckedAgainstTheLocalMetadata()
        {
            var signer = new RSACryptoServiceProvider(2048);
            var p = signer.ExportParameters(false);
            string keys = "{\"keys\":[{\"kty\":\"RSA\",\"use\":\"sig\",\"kid\":\"k1\",\"n\":\"" + Base64UrlEncoder.Encode(p.Modulus) + "\",\"e\":\"" + Base64UrlEncoder.Encode(p.Exponent) + "\"}]}";
            var tls = new X509Certificate2(TestCertificates.CreatePfx("CN=localhost"), "", X509KeyStorageFlags.Exportable);
            int port = SecurityHostFixture.FreePort();
            string site = "https://localhost:" + port;
            var metadata = new WebHostBuilder()
                .UseKestrel(o => o.Listen(IPAddress.Loopback, port, l => l.UseHttps(tls)))
                .Configure(app => app.Run(c => c.Response.WriteAsync(c.Request.Path.Value.EndsWith("/keys") ? keys
                    : "{\"issuer\":\"https://issuer.test/\",\"jwks_uri\":\"" + site + "/keys\"}")))
                .Build();
            // Mono's TLS (btls) trusts the anchors of its default settings, which SslStream copies: in this process only (the user's
            // hashed certificate folder is shared by every test run on the machine, and another run's certificate would replace this one).
            Mono.Security.Interface.MonoTlsSettings.DefaultSettings.TrustAnchors = new X509CertificateCollection { tls };
            IConfigurationProcessor server = SSOServerConfigurationProcessor.Current;
            try
            {
                metadata.Start();
                var auth = _host.Service<IAuthentication>(ServiceNames.AuthenticationService);
                // No SSO server configuration received yet: refused like any invalid token.
                Assert.Throws<InvalidCredentialTypeException>(() => auth.AuthenticateJWT(Token(signer, "api://meltavex"), "127.0.0.1"));
                string xml = "<SSOServerConfig><IdentityProviderName>Local</IdentityProviderName><ValidIssuers><string>https://issuer.test/</string></ValidIssuers>"
                    + "<ValidAudiences><string>api://meltavex</string></ValidAudiences><SigningAddress>" + site + "/.well-known/openid-configuration</SigningAddress></SSOServerConfig>";
                server.Process(new Meltavex.Common.Configuration.Configuration(new ConfigurationDefinition("sso", server.ConfigurationType, xml, null, null), new Dictionary<string, string>(), false));

                // Signed by the metadata's key: valid, so the login goes on to the user and stops there (no role of this product).
                var valid = Assert.ThrowsAny<Exception>(() => auth.AuthenticateJWT(Token(signer, "api://meltavex"), "127.0.0.1"));
                Assert.Contains("did not specify any valid roles", valid.Message);
                // Signed by another key, or for another audience: invalid.
                Assert.Throws<InvalidCredentialTypeException>(() => auth.AuthenticateJWT(Token(new RSACryptoServiceProvider(2048), "api://meltavex"), "127.0.0.1"));
                Assert.Throws<InvalidCredentialTypeException>(() => auth.AuthenticateJWT(Token(signer, "api://other"), "127.0.0.1"));
            }
            finally
            {
                Mono.Security.Interface.MonoTlsSettings.DefaultSettings.TrustAnchors = null;
                server.RevertToDefault();
                metadata.Dispose();
            }
        }

        string Token(RSA key, string audience) => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = "https://issuer.test/",
            Audience = audience,
            Expires = DateTime.UtcNow.AddMinutes(5),
            Claims = new Dictionary<string, object> { ["preferred_username"] = _host.Tag + "sso", ["oid"] = Guid.NewGuid().ToString(), ["given_name"] = "S", ["family_name"] = "O", ["roles"] = "None" },
            SigningCredentials = new SigningCredentials(new RsaSecurityKey(key) { KeyId = "k1" }, SecurityAlgorithms.RsaSha256),
        });
    }
}
