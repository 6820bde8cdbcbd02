/*
 * Validates JSON Web Tokens against the issuers, audiences and signing keys of an SSO server
 * configuration supplied by a delegate. ValidateTokenAsync reads that configuration on every call,
 * gets signing keys through GetSigningKeysAsync and passes both to JsonWebTokenHandler. The
 * fetched OpenID configuration and its retrieval time are cached across calls.
 */
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Meltavex.Security.Data;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Meltavex.Security
{
    public class JWTValidator
    {
        private Func<SSOServerConfig> _getSsoServerConfig;
        private OpenIdConnectConfiguration _openIdConfig;
        private DateTime _lastRetrieved = DateTime.MinValue;

        /// <summary>
        /// Leaves the configuration delegate null, so every ValidateTokenAsync call on this
        /// instance returns an invalid result.
        /// </summary>
        public JWTValidator()
        {
        }

        public JWTValidator(Func<SSOServerConfig> getSsoServerConfig)
        {
            _getSsoServerConfig = getSsoServerConfig ?? throw new ArgumentNullException(nameof(getSsoServerConfig));
        }

        public async Task<TokenValidationResult> ValidateTokenAsync(string token)
        {
            var tokenHandler = new JsonWebTokenHandler();
            // Read afresh on each call, so a changed configuration applies to the next token.
            var ssoConfig = _getSsoServerConfig?.Invoke();
            // No SSO server configuration received yet: no token can be valid.
            if (ssoConfig == null)
            {
                return new TokenValidationResult { IsValid = false };
            }

            // Expiry checks tolerate five minutes of clock difference.
            var validationParameters = new TokenValidationParameters
            {


                ValidIssuers = ssoConfig.ValidIssuers,
                ValidAudiences = ssoConfig.ValidAudiences,
                IssuerSigningKeys = await GetSigningKeysAsync(ssoConfig),
                ValidateIssuer = true,
                ValidateAudience = true,
                ValidateLifetime = true,
                ClockSkew = TimeSpan.FromMinutes(5)
            };

            return await tokenHandler.ValidateTokenAsync(token, validationParameters);
        }

        private async Task<IEnumerable<Microsoft.IdentityModel.Tokens.SecurityKey>> GetSigningKeysAsync(SSOServerConfig ssoConfig)
        {
            // Refetches when nothing is cached or the last fetch is over five minutes old; a fetch
            // six minutes ago triggers a new download.
            if (_openIdConfig == null || _lastRetrieved < DateTime.Now.AddMinutes(-5))
            {
                _openIdConfig = await new ConfigurationManager<OpenIdConnectConfiguration>(ssoConfig.SigningAddress, new OpenIdConnectConfigurationRetriever()).GetConfigurationAsync();
                _lastRetrieved = DateTime.Now;
            }
            return _openIdConfig.SigningKeys;
        }
    }
}
