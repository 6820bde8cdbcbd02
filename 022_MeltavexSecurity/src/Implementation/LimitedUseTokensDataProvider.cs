using Microsoft.EntityFrameworkCore;
using Meltavex.HealthInformation.Data;
using Meltavex.Instrumentation;
using Meltavex.Json.EForms;
using Meltavex.Json.LimitedUseParameters;
using Meltavex.Security.Data.Internal;
using Meltavex.Security.Implementation.InternalInterfaces;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Meltavex.Security.Implementation
{
    /// <summary>
    /// Provides a data access layer that talks to the database for information regarding limited use tokens.
    /// </summary>
    /// <seealso cref="Meltavex.Security.Server.InternalInterfaces.IReadLimitedUseTokensDetails" />
    /// <seealso cref="Meltavex.Security.Server.InternalInterfaces.IChangeLimitedUseTokens" />
    public class LimitedUseTokensDataProvider : ILimitedUseTokensDataInternal, Meltavex.Security.Server.InternalInterfaces.IReadLimitedUseTokensDetails, Meltavex.Security.Server.InternalInterfaces.IChangeLimitedUseTokens
    {
        /// <summary>
        /// The default instance of the limited use tokens data provider.
        /// </summary>
        public static ILimitedUseTokensDataInternal Current = new LimitedUseTokensDataProvider();

        /// <summary>
        /// Determines whether a security challenge response for a limited use token will be case insensitive.
        /// </summary>
        /// <param name="key">The unique key identifier of an LUT.</param>
        /// <returns>A value indicating whether a security challenge LUT's response is case insensitive.</returns>
        public bool SecurityChallengeCaseInsensitive(string key) => this.GetLUTEntry(key: key, parameterUID: Guid.Empty, limitedUseID: null)?.ResponseCaseInsensitive == true;
        /// <summary>
        /// Determines whether a security challenge response for a limited use token will be case insensitive asynchronously.
        /// </summary>
        /// <param name="key">The unique key identifier of an LUT.</param>
        /// <returns>A value indicating whether a security challenge LUT's response is case insensitive.</returns>
        public async Task<bool> SecurityChallengeCaseInsensitiveAsync(string key) => (await this.GetLUTEntryAsync(key: key, parameterUID: Guid.Empty, limitedUseID: null).ConfigureAwait(continueOnCapturedContext: false))?.ResponseCaseInsensitive == true;
        /// <summary>
        /// Determines whether a security challenge response for a limited use token will be case insensitive.
        /// </summary>
        /// <param name="parameterUID">The unique identifier of an LUT's parameters.</param>
        /// <returns>A value indicating whether a security challenge LUT's response is case insensitive.</returns>
        public bool SecurityChallengeCaseInsensitive(Guid parameterUID) => this.GetLUTEntry(key: null, parameterUID: parameterUID, limitedUseID: null)?.ResponseCaseInsensitive == true;
        /// <summary>
        /// Determines whether a security challenge response for a limited use token will be case insensitive.
        /// </summary>
        /// <param name="parameterUID">The unique identifier of an LUT's parameters.</param>
        /// <returns>A value indicating whether a security challenge LUT's response is case insensitive.</returns>
        public async Task<bool> SecurityChallengeCaseInsensitiveAsync(Guid parameterUID) => (await this.GetLUTEntryAsync(key: null, parameterUID: parameterUID, limitedUseID: null).ConfigureAwait(continueOnCapturedContext: false))?.ResponseCaseInsensitive == true;
        /// <summary>
        /// Gets the security challenge description for a limited use token.
        /// </summary>
        /// <param name="key">The unique key identifier of an LUT.</param>
        /// <returns>A description of the security challenge.</returns>
        public string GetSecurityChallengeDescription(string key) => this.GetSecurityChallengeDescription(key: key, parameterUID: Guid.Empty);
        /// <summary>
        /// Gets the security challenge description for a limited use token asynchronously.
        /// </summary>
        /// <param name="key">The unique key identifier of an LUT.</param>
        /// <returns>A description of the security challenge.</returns>
        public async Task<string> GetSecurityChallengeDescriptionAsync(string key) => await this.GetSecurityChallengeDescriptionAsync(key: key, parameterUID: Guid.Empty).ConfigureAwait(continueOnCapturedContext: false);
        /// <summary>
        /// Gets the security challenge description for a limited use token.
        /// </summary>
        /// <param name="parameterUID">The unique identifier of an LUT's parameters.</param>
        /// <returns>A description of the security challenge.</returns>
        public string GetSecurityChallengeDescription(Guid parameterUID) => this.GetSecurityChallengeDescription(key: null, parameterUID: parameterUID);
        /// <summary>
        /// Gets the security challenge description for a limited use token asynchronously.
        /// </summary>
        /// <param name="parameterUID">The unique identifier of an LUT's parameters.</param>
        /// <returns>A description of the security challenge.</returns>
        public async Task<string> GetSecurityChallengeDescriptionAsync(Guid parameterUID) => await this.GetSecurityChallengeDescriptionAsync(key: null, parameterUID: parameterUID).ConfigureAwait(continueOnCapturedContext: false);
        /// <summary>
        /// Gets the Audit As name of the a limited use token.
        /// </summary>
        /// <param name="limitedUseID">The unique identifier of an LUT.</param>
        /// <returns>The name an LUT plans to identify itself as when it performs an operation.</returns>
        public string GetAuditAsName(long? limitedUseID) => this.GetLUTEntry(key: null, parameterUID: Guid.Empty, limitedUseID: limitedUseID)?.AuditAs;
        /// <summary>
        /// Gets the Audit As name of the a limited use token asynchronously.
        /// </summary>
        /// <param name="limitedUseID">The unique identifier of an LUT.</param>
        /// <returns>The name an LUT plans to identify itself as when it performs an operation.</returns>
        public async Task<string> GetAuditAsNameAsync(long? limitedUseID) => (await this.GetLUTEntryAsync(key: null, parameterUID: Guid.Empty, limitedUseID: limitedUseID).ConfigureAwait(continueOnCapturedContext: false))?.AuditAs;
        /// <summary>
        /// Adds a limited use token with specified parameters to the database.
        /// </summary>
        /// <param name="lut">The lut.</param>
        public void SaveLimitedUseToken(LimitedUseToken lut)
        {
            // A ProductId of 0 means unset, so the ID is looked up from the product name; any
            // non-zero ID is used as given.
            var productId = lut.ProductId == 0 ? ProductDataProvider.Current.GetProductID(productName: lut.Product) : (int?)lut.ProductId;
            // The challenge response is never stored as given, only as the Base64 text of its
            // Hash() bytes (lower-cased first when case-insensitive, as the login hashes it); a null, empty or whitespace response stores null.
            string requiredResponse = string.IsNullOrWhiteSpace(lut.RequiredResponse) ? null : System.Convert.ToBase64String(Meltavex.Utilities.Encryption.GetHash(lut.ResponseCaseInsensitive == true ? lut.RequiredResponse.ToLowerInvariant() : lut.RequiredResponse));

            using (var internalContext = new InternalSecurityContext())
            {
                // The async insert is blocked on with Wait() inside the using, so the context is
                // not disposed before the insert ends; a failure surfaces as an
                // AggregateException.
                internalContext.LimitedUseTokensInsertAsync(
                    prmKey: lut.Key,
                    prmParameterUid: lut.ParameterUID,
                    prmParameters: lut.Parameters,
                    prmExpirationUtc: lut.ExpirationUtc,
                    prmProductId: productId,
                    prmAuditAs: lut.AuditAs,
                    prmMaximumUses: lut.MaximumUses,
                    prmRequiredResponse: requiredResponse,
                    prmResponseCaseInsensitive: lut.ResponseCaseInsensitive,
                    prmLockoutAttemptThreshold: lut.LockoutAttemptThreshold
                ).Wait();
            }
        }

        /// <summary>
        /// Updates the parameters of an LUT by it's unique identifier
        /// </summary>
        /// <param name="key"></param>
        /// <param name="update">function that takes the current LUT and returns the new parameters</param>
        public void UpdateLimitedUseTokenParameters(string key, Func<LimitedUseToken, string> update)
        {
            // The current token is read through a separate read-only context before the write
            // context opens; update receives that token and its return value replaces the stored
            // parameters.
            var lut = GetLUTEntry(key: key, parameterUID: Guid.Empty, limitedUseID: null).ToLimitedUseToken();
            using (var context = new InternalSecurityContext())
            {
                // update(lut) runs before the write call is made, so an exception thrown by update
                // leaves the stored parameters unchanged.
                context.LimitedUseTokensUpdateParametersAsync(prmKey: key, prmParameters: update(lut)).Wait();
            }
        }

        /// <summary>
        /// Async form of the key-based update, with the same read-then-write order.
        /// </summary>
        public async Task UpdateLimitedUseTokenParametersAsync(string key, Func<LimitedUseToken, string> update)
        {
            var lut = (await GetLUTEntryAsync(key: key, parameterUID: Guid.Empty, limitedUseID: null).ConfigureAwait(continueOnCapturedContext: false)).ToLimitedUseToken();
            using (var context = new InternalSecurityContext())
            {
                await context.LimitedUseTokensUpdateParametersAsync(prmKey: key, prmParameters: update(lut)).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// Updates the parameters of an LUT by it's Parameter UID.
        /// </summary>
        /// <param name="parameterUID"></param>
        /// <param name="update">function that takes the current LUT and returns the new parameters</param>
        public void UpdateLimitedUseTokenParameters(Guid parameterUID, Func<LimitedUseToken, string> update)
        {
            // GetResult() rethrows the original exception, not an AggregateException as Wait()
            // does in the key-based overload.
            UpdateLimitedUseTokenParametersAsync(parameterUID, update).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Updates the parameters of an LUT by it's Parameter UID.
        /// </summary>
        /// <param name="parameterUID"></param>
        /// <param name="update">function that takes the current LUT and returns the new parameters</param>
        public async Task UpdateLimitedUseTokenParametersAsync(Guid parameterUID, Func<LimitedUseToken, string> update)
        {
            // Positional arguments: key is null, so the parameter UID selects the token unless it
            // is Guid.Empty, in which case nothing is selected and null is passed on.
            var lut = (await GetLUTEntryAsync(null, parameterUID, null).ConfigureAwait(continueOnCapturedContext: false)).ToLimitedUseToken();
            using (var context = new InternalSecurityContext())
            {
                // Unlike the key-based overloads, this one writes through the legacy update keyed
                // on parameter UID.
                await context.LimitedUseTokensUpdateParametersLegacyAsync(prmParameterUid: parameterUID, prmParameters: update(lut)).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// Gets the LUT entry row from the server database based on the query parameters.
        /// </summary>
        /// <param name="key">The unique Key of an LUT entry</param>
        /// <param name="parameterUID">The unique ParameterUID of an LUT entry</param>
        /// <param name="limitedUseID">The unique ID of an LUT entry</param>
        /// <returns></returns>
        private LimitedUseTokenEntity GetLUTEntry(string key, Guid parameterUID, long? limitedUseID)
        {
            using (var dataContext = new InternalSecurityReadOnlyContext())
            {
                Expression<Func<LimitedUseTokenEntity, bool>> query = null;

                // Identifier precedence: a non-blank key wins, then a non-empty parameter UID,
                // then the numeric ID. Only one identifier is ever used, even when several are
                // passed.
                if (!string.IsNullOrWhiteSpace(key))
                    query = lut => lut.Key == key;
                else if (parameterUID != Guid.Empty)
                    query = lut => lut.ParameterUid == parameterUID;
                else if (limitedUseID.HasValue)
                    query = lut => lut.Id == limitedUseID;
                else
                {
                    // With no usable identifier the method logs and returns null rather than
                    // throwing, so callers that use ?. receive null.
                    Logging.Default.Error(
                        string.Format("Cannot find limited use token without an identifier.")
                    );

                    return null;
                }

                // SingleOrDefault returns null when no row matches and throws
                // InvalidOperationException when more than one does. It runs before the context is
                // disposed.
                return dataContext.LimitedUseTokenEntities.SingleOrDefault(query);
            }
        }
        /// <summary>
        /// Async copy of GetLUTEntry; keep its identifier precedence in step with the sync method.
        /// </summary>
        private async Task<LimitedUseTokenEntity> GetLUTEntryAsync(string key, Guid parameterUID, long? limitedUseID)
        {
            using (var dataContext = new InternalSecurityReadOnlyContext())
            {
                Expression<Func<LimitedUseTokenEntity, bool>> query = null;

                if (!string.IsNullOrWhiteSpace(key))
                    query = lut => lut.Key == key;
                else if (parameterUID != Guid.Empty)
                    query = lut => lut.ParameterUid == parameterUID;
                else if (limitedUseID.HasValue)
                    query = lut => lut.Id == limitedUseID;
                else
                {
                    Logging.Default.Error(
                        string.Format("Cannot find limited use token without an identifier.")
                    );

                    return null;
                }

                // Awaited inside the using so the context stays alive until the query completes.
                return await dataContext.LimitedUseTokenEntities.SingleOrDefaultAsync(query).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// Gets the security challenge description.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="parameterUID">The parameter UID.</param>
        /// <returns></returns>
        private string GetSecurityChallengeDescription(string key, Guid parameterUID)
        {
            // When no token matches, parameters is null and is passed to both parsers as is.
            var parameters = GetLUTEntry(key: key, parameterUID: parameterUID, limitedUseID: null)?.Parameters;

            // The JSON is tried first as general limited-use parameters, then as eForm patient
            // packet parameters. Any exception in either attempt is swallowed and falls through to
            // the next.
            try
            {
                var eformToken = new LimitedUseParametersRoot(json: parameters);
                // Any non-null challenge info ends the search here, even when its description is
                // null.
                if (eformToken.Security.SecurityChallengeInfo != null)
                {
                    return eformToken.Security.SecurityChallengeInfo?.ChallengeDescription;
                }
            }
            catch { }

            try
            {
                var eformToken = new EFormPatientPacketLimitedUseParameters(json: parameters);
                // Here the description itself must be non-null. A null Security or
                // SecurityChallengeInfo throws and is caught by the empty catch.
                if (eformToken.Security.SecurityChallengeInfo.ChallengeDescription != null)
                {
                    return eformToken.Security.SecurityChallengeInfo?.ChallengeDescription;
                }
            }
            catch { }

            // Null when neither format yields a description.
            return null;
        }

        /// <summary>
        /// Async copy of the sync method; keep the two parse attempts and their order in step.
        /// </summary>
        private async Task<String> GetSecurityChallengeDescriptionAsync(string key, Guid parameterUID)
        {
            var parameters = (await GetLUTEntryAsync(key: key, parameterUID: parameterUID, limitedUseID: null).ConfigureAwait(continueOnCapturedContext: false))?.Parameters;

            try
            {
                var eformToken = new LimitedUseParametersRoot(json: parameters);
                if (eformToken.Security.SecurityChallengeInfo != null)
                {
                    return eformToken.Security.SecurityChallengeInfo?.ChallengeDescription;
                }
            }
            catch { }

            try
            {
                var eformToken = new EFormPatientPacketLimitedUseParameters(json: parameters);
                if (eformToken.Security.SecurityChallengeInfo.ChallengeDescription != null)
                {
                    return eformToken.Security.SecurityChallengeInfo?.ChallengeDescription;
                }
            }
            catch { }

            return null;
        }
    }
}
